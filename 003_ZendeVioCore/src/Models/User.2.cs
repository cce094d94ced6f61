/*
 * Holds a user with store and market context, a numeric type and two cash-on-delivery flags.
 */
using ZendeVio.Core.Enums.User;

namespace ZendeVio.Core.Models
{
	public class User
	{
		public long Id { get; set; }
		public long StoreId { get; set; }
		public string StoreName { get; set; }
		public long MarketId { get; set; }
		public string MarketName { get; set; }
		public string Username { get; set; }
		public string Name { get; set; }
		public string? Phone { get; set; }
		public string? Mobile { get; set; }
		public short Type { get; set; }

		/// <summary>
		/// Parses the short code through its text on each read. An undefined number yields an enum
		/// value with no named member rather than an error.
		/// </summary>
		public Enums.User.Type enType { get { return (Enums.User.Type)System.Enum.Parse(typeof(Enums.User.Type), this.Type.ToString()); } }

		public bool isCodConsumableFee { get; set; }
		public bool isCodFreight { get; set; }
	}
}
