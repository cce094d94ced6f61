namespace ZendeVio.Core.Models
{
    public class UserStoreChangeLog {
        public class Input { 
            /// <summary>
            /// Input for recording one change of a user's store: the operator, the store before,
            /// the store after, and free text in Memo.
            /// </summary>
            public class Create
            {
                /// <summary>
                /// See Enums
                /// </summary>
                public Enums.UserStoreChangeLog.Type enType { get; set; }
                /// <summary>
                /// Operator
                /// </summary>
                public long UserId { get; set; }
                /// <summary>
                /// Previous merchant
                /// </summary>
                public long LastStoreId { get; set; }
                /// <summary>
                /// Subsequent merchants [merchant (seller) granted to user]
                /// </summary>
                public long FinalStoreId { get; set; }
                public string Memo { get; set; }
            }
        }
    }
}
