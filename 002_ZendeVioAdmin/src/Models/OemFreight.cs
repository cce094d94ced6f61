/*
 * Carries freight charges per freight type and area: Update names a row by Id and sets its TypeId,
 * AreaId and Freightage, and ListItem returns the same four values.
 */
namespace ZendeVio.Admin.Models
{
	using ZendeVio.Core.Enums;
	using ZendeVio.Core.Helpers;
	using ZendeVio.Core.Models;
	using Newtonsoft.Json;

	public class OemFreight
	{
		public OemFreight() { }

		public class Input
		{
			public Input() { }

			public class Update
			{
				public long Id { get; set; }

				public long TypeId { get; set; }
				public long AreaId { get; set; }
				/** format:number **/
				public decimal Freightage { get; set; }
			}
		}

		public class Output
		{
			public Output() { }

			public class ListItem
			{
				public long Id { get; set; }
				public long TypeId { get; set; }
				public long AreaId { get; set; }
				/** format:number **/
				public decimal Freightage { get; set; }
			}
		}
	}
}
