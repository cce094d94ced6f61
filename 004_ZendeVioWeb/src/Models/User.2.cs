/*
 * Profile output for the current user, holding contact, address, store and market details plus two
 * cash-on-delivery flags.
 */
using ZendeVio.Core.Enums.User;
using System;

namespace ZendeVio.Web.Models
{
    public class User
    {
        public class Output
        {
            public class Me
            {
                public long Id { get; set; }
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
                /// <summary>
                /// Parsing the short's text accepts any number, so an undefined Type shows as that
                /// number instead of a member name.
                /// </summary>
                public string TypeString { get { return ((ZendeVio.Core.Enums.User.Type)Enum.Parse(typeof(ZendeVio.Core.Enums.User.Type), Type.ToString())).ToString(); } }
                public string MobileBarcode { get; set; }
                public long StoreId { get; set; }
                public string StoreShortName { get; set; }
                public string StoreName { get; set; }
                public string MarketName { get; set; }
                public bool IsCodConsumableFee { get; set; }
                /// <summary>
                /// RenewOrder.Main has a flag of the same name that decides whether freight is
                /// added to its Total.
                /// </summary>
                public bool IsCodFreight { get; set; }
            }
        }
    }
}
