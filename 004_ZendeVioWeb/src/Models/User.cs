/*
 * Defines the current user's profile output: contact and address fields, a numeric type with its
 * enum name, store and market names, and two IsCod flags.
 */
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Web.Helpers;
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
                /// Type is parsed from its numeric text, so a value with no named member in
                /// Core.Enums.User.Type yields its digits instead of a name.
                /// </summary>
                public string TypeString { get { return ((Core.Enums.User.Type)Enum.Parse(typeof(Core.Enums.User.Type), Type.ToString())).ToString(); } }
                public string MobileBarcode { get; set; }
                public long StoreId { get; set; }
                public string StoreShortName { get; set; }
                public string StoreName { get; set; }
                public string MarketName { get; set; }
                /// <summary>
                /// RenewOrder.Main has flags with the same names; there, IsCodFreight keeps
                /// Freightage out of Total.
                /// </summary>
                public bool IsCodConsumableFee { get; set; }
                public bool IsCodFreight { get; set; }
            }
        }
    }
}
