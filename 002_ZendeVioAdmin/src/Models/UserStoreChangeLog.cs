/*
 * Defines the paging query and the result row for a user's store-change history. Each row records
 * the market and store before (Last) and after (Final) a change. TypeString gives the enum name
 * for EN_Type.
 */
using System.ComponentModel.DataAnnotations;


namespace ZendeVio.Admin.Models
{
    public class UserStoreChangeLog
    {
        #region Query
        public class Query
        {
            public int UserId { get; set; }
            public int CurrentPage { get; set; }
            public int PageSize { get; set; }
        }
        #endregion

        #region ResultItem
        public class ResultItem
		{
			public long Id { get; set; }
			public int EN_Type { get; set; }
			public string TypeString
			{
				get
				{
					// Parsing the number's text means an EN_Type with no named member comes back
					// as its digits instead of throwing.
					var enType = (Core.Enums.UserStoreChangeLog.Type)Enum.Parse(typeof(Core.Enums.UserStoreChangeLog.Type), EN_Type.ToString());
					
					return enType.ToString();
				}
			}
			public long UserId { get; set; }
			/// <summary>
			/// The Last fields hold the market and store before the change, and the Final fields
			/// below hold them after it.
			/// </summary>
			public long LastMarketId { get; set; }
			public string LastMarketName { get; set; }
			public long LastStoreId { get; set; }
			public string LastStoreName { get; set; }
            public string LastStoreShortName { get; set; }
			public long FinalMarketId { get; set; }
			public string FinalMarketName { get; set; }
			public long FinalStoreId { get; set; }
			public string FinalStoreName { get; set; }
            public string FinalStoreShortName { get; set; }
			public string Memo { get; set; }
			public DateTime CreateDatetime { get; set; }
		}
		#endregion
	}
}
