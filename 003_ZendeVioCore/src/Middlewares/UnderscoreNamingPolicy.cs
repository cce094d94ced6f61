using System.Text.Json;

namespace ZendeVio.Core.Middlewares
{
    /// <summary>
    /// Lower-cases the part before the first underscore and drops that underscore;
    /// names without an underscore get a lower-case first letter
    /// </summary>
    public class UnderscoreNamingPolicy : JsonNamingPolicy
    {
        public override string ConvertName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return name;

            var index = name.IndexOf('_');

            if (index < 0)
                return name.Substring(0, 1).ToLower() + name.Substring(1, name.Length - 1);

            // "Api_Status" becomes "apiStatus". Later underscores are kept: "A_b_c" gives "ab_c".
            var front = name.Substring(0, index).ToLower();
            var last = name.Substring(index + 1);

            return front + last;
        }
    }
}
