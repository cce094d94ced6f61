/*
 * Holds the input for recording a user's move from one store to another, with a typed reason and a
 * memo.
 */
using ZendeVio.Core.Enums.UserStoreChangeLog;

namespace ZendeVio.Core.Models
{
	public class UserStoreChangeLog
	{
		public UserStoreChangeLog() { }

		public class Input
		{
			public Input() { }

			public class Create
			{
				public Enums.UserStoreChangeLog.Type enType { get; set; }
				public long UserId { get; set; }
				public long LastStoreId { get; set; }
				public long FinalStoreId { get; set; }
				public string Memo { get; set; }
			}
		}
	}
}
