/*
 * Defines the data shapes for per-market charge entries: Create and Update carry market, model
 * number, name, whole-number Charge and a type code, with Update adding Id, while ListItem and
 * Item also return timestamps, and Item adds creator and modifier names.
 */
namespace ZendeVio.Admin.Models
{
	using ZendeVio.Core.Enums;
	using ZendeVio.Core.Helpers;
	using ZendeVio.Core.Models;
	using Newtonsoft.Json;

	public class OemCharge
	{
		public OemCharge() { }

		public class Input
		{
			public Input() { }

			public class Create
			{
				public long MarketId { get; set; }
				public string ModelNo { get; set; }
				public string Name { get; set; }
				/// <summary>
				/// Charge is a whole-number int, unlike the decimal amounts in the Oem report
				/// classes.
				/// </summary>
				public int Charge { get; set; }
				/// <summary>
				/// EN_Type stays a raw int; nothing here converts it to an enum.
				/// </summary>
				public int EN_Type { get; set; }
			}

			public class Update
			{
				public long Id { get; set; }
				public long MarketId { get; set; }
				public string ModelNo { get; set; }
				public string Name { get; set; }
				public int Charge { get; set; }
				public int EN_Type { get; set; }
			}
		}

		public class Output
		{
			public Output() { }

			public class ListItem
			{
				public long Id { get; set; }
				public long MarketId { get; set; }
				public string ModelNo { get; set; }
				public string Name { get; set; }
				public int Charge { get; set; }
				public int EN_Type { get; set; }
				public DateTime CreateDatetime { get; set; }
				public DateTime? ModifyDatetime { get; set; }
			}

			public class Item
			{
				public long Id { get; set; }
				public long MarketId { get; set; }
				public string ModelNo { get; set; }
				public string Name { get; set; }
				public int Charge { get; set; }
				public int EN_Type { get; set; }
				public DateTime CreateDatetime { get; set; }
				public DateTime? ModifyDatetime { get; set; }
				public string CreatorName { get; set; }
				public string? ModifierName { get; set; }
			}
		}
	}
}
