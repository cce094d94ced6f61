namespace ZendeVio.Admin.Models
{
    /// <summary>
    /// Back-office account (Core.Entities.Member) shapes for MemberController. Input fields are
    /// copied onto the entity by name, so they carry the entity's names and types; the password
    /// is hashed by the controller and never stored as given.
    /// </summary>
    public class Member
    {
        public class Input
        {
            public class Create
            {
                public long MarketId { get; set; } = -1;
                public string Username { get; set; }
                public string Password { get; set; }
                public string Name { get; set; }
                public string Photo { get; set; }
                public string Email { get; set; }
                public short Status { get; set; }
                public string Memo { get; set; }
            }

            /// <summary>
            /// The username is not changed here. A non-empty Password2 sets a new password.
            /// </summary>
            public class Update
            {
                public long Id { get; set; }
                public long MarketId { get; set; } = -1;
                public string Name { get; set; }
                public string Photo { get; set; }
                public string Email { get; set; }
                public short Status { get; set; }
                public string Memo { get; set; }
                public string Password2 { get; set; }
            }

            /// <summary>
            /// The signed-in account's own password change.
            /// </summary>
            public class UpdatePw
            {
                public string originalPW { get; set; }
                public string newPW { get; set; }
                public string confirmPW { get; set; }
            }
        }

        public class Output
        {
            public class ListItem
            {
                public long Id { get; set; }
                public long MarketId { get; set; }
                public string MarketName { get; set; }
                public string Username { get; set; }
                public string Name { get; set; }
                public string Email { get; set; }
                public short Status { get; set; }
                public string StatusString { get => ((Core.Enums.Member.Status)Status).ToString(); }
                public DateTime? LastLoginDate { get; set; }
                public long LoginCount { get; set; }
                /// <summary>
                /// Number of rights given to the account directly.
                /// </summary>
                public int AuthCount { get; set; }
                /// <summary>
                /// True for the accounts listed in the admin-accounts setting.
                /// </summary>
                public bool IsAdminAccount { get; set; }
                public DateTime CreateDatetime { get; set; }
                public DateTime? ModifyDatetime { get; set; }
            }

            public class Item
            {
                public long Id { get; set; }
                public long MarketId { get; set; }
                public string MarketName { get; set; }
                public string Username { get; set; }
                public string Name { get; set; }
                public string Photo { get; set; }
                public string Email { get; set; }
                public short Status { get; set; }
                public string StatusString { get => ((Core.Enums.Member.Status)Status).ToString(); }
                public string Memo { get; set; }
                public DateTime? LastLoginDate { get; set; }
                public long LoginCount { get; set; }
                public bool IsAdminAccount { get; set; }
                public long CreatorId { get; set; }
                public string CreatorName { get; set; }
                public DateTime CreateDatetime { get; set; }
                public long? ModifierId { get; set; }
                public string ModifierName { get; set; }
                public DateTime? ModifyDatetime { get; set; }
            }
        }
    }
}
