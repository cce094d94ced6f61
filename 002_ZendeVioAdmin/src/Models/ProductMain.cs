/*
 * Admin-side product models with no logic beyond enum lookups. Input.Create and Input.Update carry
 * the same editable product fields, and Update adds the Id of the row to change. Output.ListItem
 * is a trimmed row for lists, while Output.Item is the full record with audit data and
 * related-product lists. The only computed members turn the stored integer EN_ProductType into the
 * ProductType enum and its name.
 */
using static ZendeVio.Core.Enums.Product;
using ZendeVio.Core.Models;

namespace ZendeVio.Admin.Models;

public class ProductMain
{
    public class Input
    {
        public class Create
        {
            /// <summary>
            /// EN_ fields carry enum values as plain integers; for EN_ProductType the matching enum
            /// is ProductType, which ListItem parses from this number.
            /// </summary>
            public int EN_ProductType { get; set; }
            public long CategoryId { get; set; }
            public int Sort { get; set; }
            public string Name { get; set; }
            public string ProductCode { get; set; }
            public string ModelNo { get; set; }
            public long FreightTypeId { get; set; }
            public int SalePrice { get; set; }
            public int MonthlyCharge { get; set; }
            public int WeeklyCharge { get; set; }
            public int SalePriceCost { get; set; }
            public int MonthlyCost { get; set; }
            public int WeeklyCost { get; set; }
            public int EN_Recovery { get; set; }
            public int EN_RequiredAddition { get; set; }
            public int EN_RenewCharged { get; set; }
            public int Deposit { get; set; }
            public int ConsumableFee { get; set; }
            public string CoverImage { get; set; }
            public List<string> Pictures { get; set; }
            public string Brief { get; set; }
            public string Content { get; set; }
            public short Status { get; set; }
        }
        /// <summary>
        /// Update has exactly Create's fields plus Id, so a field added to one is absent from the
        /// other until it is added there too.
        /// </summary>
        public class Update
        {
            public long Id { get; set; }
            public int EN_ProductType { get; set; }
            public long CategoryId { get; set; }
            public int Sort { get; set; }
            public string Name { get; set; }
            public string ProductCode { get; set; }
            public string ModelNo { get; set; }
            public long FreightTypeId { get; set; }
            public int SalePrice { get; set; }
            public int MonthlyCharge { get; set; }
            public int WeeklyCharge { get; set; }
            public int SalePriceCost { get; set; }
            public int MonthlyCost { get; set; }
            public int WeeklyCost { get; set; }
            public int EN_Recovery { get; set; }
            public int EN_RequiredAddition { get; set; }
            public int EN_RenewCharged { get; set; }
            public int Deposit { get; set; }
            public int ConsumableFee { get; set; }
            public string CoverImage { get; set; }
            public List<string> Pictures { get; set; }
            public string Brief { get; set; }
            public string Content { get; set; }
            public short Status { get; set; }
        }
    }
    public class Output
    {
        /// <summary>
        /// ListItem drops EN_RequiredAddition, EN_RenewCharged, Pictures, Brief and Content from
        /// the editable fields, and adds AvailableQty, IsChecked and BuyQty, which no input model
        /// carries.
        /// </summary>
        public class ListItem
        {
            public long Id { get; set; }
            /// <summary>
            /// ProductType formats this number as a decimal string and passes it to Enum.Parse, so
            /// 3 becomes "3" and then the member whose value is 3; a number that matches no member
            /// still parses, and ProductTypeString then shows only the digits.
            /// </summary>
            public int EN_ProductType { get; set; }
            public long CategoryId { get; set; }
            public int Sort { get; set; }
            public string Name { get; set; }
            public string ProductCode { get; set; }
            public string ModelNo { get; set; }
            public long FreightTypeId { get; set; }
            public int SalePrice { get; set; }
            public int MonthlyCharge { get; set; }
            public int WeeklyCharge { get; set; }
            public int SalePriceCost { get; set; }
            public int MonthlyCost { get; set; }
            public int WeeklyCost { get; set; }
            public int EN_Recovery { get; set; }
            public int Deposit { get; set; }
            public int ConsumableFee { get; set; }
            public string CoverImage { get; set; }
            public short Status { get; set; }

            /// <summary>
            /// 方便前端讀取enum
            /// </summary>
            public ProductType ProductType => (ProductType)Enum.Parse(typeof(ProductType), EN_ProductType.ToString());
            /// <summary>
            /// 產品型態字串
            /// </summary>
            public string ProductTypeString => ProductType.ToString();

            /// <summary>
            /// These three are per-row values with no source in the product fields, so whatever
            /// fills a ListItem must set them separately; otherwise they read 0, false and 0.
            /// </summary>
            public int AvailableQty { get; set; }
            public bool IsChecked { get; set; }
            public int BuyQty { get; set; }
        }
        /// <summary>
        /// Item repeats every Update field and adds creation and modification times and names, plus
        /// relation and attribute lists; ModifyDatetime is nullable, so it can stay unset while
        /// CreateDatetime always holds a DateTime.
        /// </summary>
        public class Item
        {
            public long Id { get; set; }
            public int EN_ProductType { get; set; }
            public long CategoryId { get; set; }
            public int Sort { get; set; }
            public string Name { get; set; }
            public string ProductCode { get; set; }
            public string ModelNo { get; set; }
            public long FreightTypeId { get; set; }
            public int SalePrice { get; set; }
            public int MonthlyCharge { get; set; }
            public int WeeklyCharge { get; set; }
            public int SalePriceCost { get; set; }
            public int MonthlyCost { get; set; }
            public int WeeklyCost { get; set; }
            public int EN_Recovery { get; set; }
            public int EN_RequiredAddition { get; set; }
            public int EN_RenewCharged { get; set; }
            public int Deposit { get; set; }
            public int ConsumableFee { get; set; }
            public string CoverImage { get; set; }
            public List<string> Pictures { get; set; }
            public string Brief { get; set; }
            public string Content { get; set; }
            public short Status { get; set; }
            public DateTime CreateDatetime { get; set; }
            public DateTime? ModifyDatetime { get; set; }
            public string CreatorName { get; set; }
            public string ModifierName { get; set; }
            /// <summary>
            /// The Core.Models prefix is needed because an unqualified ProductRelation here
            /// resolves to the Admin model of that name, which has no ListItem directly under it.
            /// </summary>
            public List<Core.Models.ProductRelation.ListItem> ltGifts { get; set; }
            public List<Core.Models.ProductRelation.ListItem> ltBundles { get; set; }
            /// <summary>
            /// 耗品清單
            /// </summary>
            public List<Core.Models.ProductRelation.ListItem> ltSupplies { get; set; }
            /// <summary>
            /// 加價購清單
            /// </summary>
            public List<Core.Models.ProductRelation.ListItem> ltAdditions { get; set; }
            /// <summary>
            /// 座寬屬性清當
            /// </summary>
            public List<Core.Models.ProductAttributes.ListItem> ltSeatWidthAttrs { get; set; }
            /// <summary>
            /// 是否是電動床
            /// </summary>
            public bool IsElectricBed { get; set; }
        }
    }
}
