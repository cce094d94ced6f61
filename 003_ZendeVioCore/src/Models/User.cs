using ZendeVio.Core.Enums;

namespace ZendeVio.Core.Models
{
    /// <summary>
    /// Backstage users, used by the backstage
    /// </summary>
    public class User
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public string StoreName { get; set; }
        public long MarketId { get; set; }
        public string MarketName { get; set; }
        public string Username { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Mobile { get; set; }

        /// <summary>
        /// Account type, see Enums.User.Type
        /// </summary>
        public short Type { get; set; }
        /// <summary>
        /// Converts Type by parsing its decimal text. Enum.Parse accepts a digit string, so a
        /// number with no named member gives an unnamed enum value rather than an exception. The
        /// property is read-only and always follows Type.
        /// </summary>
        public Enums.User.Type enType { get => (Enums.User.Type)System.Enum.Parse(typeof(Enums.User.Type), Type.ToString()); }

        /// <summary>
        /// Whether the business is allowed to check the option to collect consumable shipping fees [from front-end merchant management details]
        /// </summary>
        public bool isCodConsumableFee { get; set; }
        /// <summary>
        /// Whether the business is allowed to check the option of collecting freight [from front-end merchant management details]
        /// </summary>
        public bool isCodFreight { get; set; }
    }
}
