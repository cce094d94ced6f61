using System;
using System.Globalization;

namespace ZendeVio.Core.Helpers
{
    /// <summary>
    /// String conversions used by the date helpers (e.g. "2024/2/30".IsDate() is false).
    /// </summary>
    public static class StringExtensionHelpers
    {
        /// <summary>
        /// True when the text is a valid date. An empty text counts only when isAllowEmpty is set.
        /// </summary>
        public static bool IsDate(this string str, bool isAllowEmpty = false)
        {
            if (string.IsNullOrWhiteSpace(str))
                return isAllowEmpty;
            return str.ToDate().HasValue;
        }

        /// <summary>
        /// The date the text names, or null when it is not a date.
        /// </summary>
        public static DateTime? ToDate(this string str)
        {
            if (string.IsNullOrWhiteSpace(str))
                return null;
            if (DateTime.TryParse(str.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return date;
            return null;
        }

        /// <summary>
        /// Throws FormatException when the text is not a whole number.
        /// </summary>
        public static int ToInt32(this string str)
        {
            return Convert.ToInt32(str);
        }
    }
}
