/*
 * Defines the request and response shapes for the admin user endpoints, grouped under User by
 * purpose. Input holds paging and filter values for user lists and for one user's order list.
 * Output holds a list row and a single-user detail record. ChangeOwnerStore.Input describes moving
 * orders to another store. The types only carry data; the one computed member is TypeString, which
 * turns the numeric Type into an enum name.
 */
#region 引用命名空間
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
#endregion
namespace ZendeVio.Admin.Models
{
    #region User
    public class User
    {
        #region 命名空間
        public class Input
        {
            public class Order
            {
                public class GetList
                {
                    /// <summary>
                    /// Nullable, unlike the other fields here, so a request may leave the user
                    /// unset.
                    /// </summary>
                    public long? UserId { get; set; }
                    /// <summary>
                    /// Keyword and PropertyNo have no initializer and stay null when a request
                    /// omits them.
                    /// </summary>
                    public string Keyword { get; set; }
                    public string PropertyNo { get; set; }
                    public int CurrentPage { get; set; }
                    public int PageSize { get; set; }
                }
            }
            public class Query
            {
                /// <summary>
                /// Starts as an empty list, so code can read or add to it without checking for
                /// null.
                /// </summary>
                public List<int> Types { get; set; } = new List<int>();
                public int CurrentPage { get; set; }
                public int PageSize { get; set; }
                public long MarketId { get; set; }
                public long StoreId { get; set; }
                public string Keyword { get; set; }
                /// <summary>
                /// These three filters are nullable, so an omitted value stays null instead of
                /// becoming 0.
                /// </summary>
                public int? Status { get; set; }
                public int? InquiryOnly { get; set; }
                public int? OrderOnly {  get; set; }
                public bool IsStore { get; set; }
            }
        }
        public class Output
        {
            public class ListItem
            {
                public long Id { get; set; }
                public long MarketId { get; set; }
                public string MarketName { get; set; }
                public long StoreId { get; set; }
                public string StoreName { get; set; }
                public string StoreShortName { get; set; }
                public string Username { get; set; }
                public string Name { get; set; }
                public string Phone { get; set; }
                public string Mobile { get; set; }
                public string Email { get; set; }
                public short Type { get; set; }
                public string TypeString
                {
                    get
                    {
                        // Enum.Parse accepts numeric text, so a Type with no named member does not
                        // throw. For example, 99 parses to (Type)99 and ToString returns "99".
                        var enType = (Core.Enums.User.Type)Enum.Parse(typeof(Core.Enums.User.Type), Type.ToString());

                        return enType.ToString();
                    }
                }
                public short Status { get; set; }
                public DateTime? LastLoginDate { get; set; }
                public long LoginCount { get; set; }
                public int OrderCount { get; set; }
                public int InquiryCount { get; set; }
            }

            public class Item
            {
                public long Id { get; set; }
                public long MarketId { get; set; }
                public string MarketName { get; set; }
                public long StoreId { get; set; }
                public string StoreName { get; set; }
                public string StoreShortName { get; set; }
                public string Username { get; set; }
                public string Name { get; set; }
                public string Phone { get; set; }
                public string Mobile { get; set; }
                public string Email { get; set; }
                public string County { get; set; }
                public string City { get; set; }
                public string ZipCode { get; set; }
                public string Address { get; set; }
                public short Type { get; set; }
                public short Status { get; set; }
                public string Memo { get; set; }
                public DateTime CreateDatetime { get; set; }
                public DateTime? ModifyDatetime { get; set; }
                public string CreatorName { get; set; }
                public string ModifierName { get; set; }
            }
        }
        #endregion


        public class ChangeOwnerStore
        {
            #region Input
            public class Input
            {
                /// <summary>
                /// The list has no initializer and is null when a request omits it.
                /// </summary>
                public List<long> OrderIds { get; set; }
                public long UserId { get; set; }
                public long StoreId { get; set; }
            }

            #endregion

        }
    }
    #endregion
}
