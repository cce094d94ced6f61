using System.ComponentModel.DataAnnotations;

namespace ZendeVio.Core.Models;

public class Freight
{
    /// <summary>
    /// Flattened row joining a freight type, an area and one zip code.
    /// </summary>
    public class Output
    {
        public long TypeId { get; set; }
        public string TypeName { get; set; }
        public decimal Freightage { get; set; }
        public long AreaId { get; set; }
        public string AreaName { get; set; }
        public string Zip { get; set; }
    }

    /// <summary>
    /// Freight input for an order; each detail item carries separate delivery and takeback areas
    /// and charges.
    /// </summary>
    public class Order
    {
        public int EN_ShippingMethod { get; set; }

        /// <summary>
        /// 期初寄送 & 單筆運送的郵遞區號(三碼)
        /// </summary>
        public string ZipCode { get; set; }

        public List<DetailItem> ltDetailItems { get; set; }

        public class DetailItem
        {
            public long ProductId { get; set; }
            public string ProductName { get; set; }
            public long FreightTypeId { get; set; }
            public long DeliveryAreaId { get; set; }
            /// <summary>
            /// Decimal, matching Freightage in the other freight models.
            /// </summary>
            public decimal DeliveryFreightage { get; set; }
            public long TakebackAreaId { get; set; }
            public decimal TakebackFreightage { get; set; }

            /// <summary>
            /// 單品時一機一地寄送才有
            /// </summary>
            public DateTime? StartDate { get; set; }
            /// <summary>
            /// 單品時一機一地寄送才有
            /// </summary>
            public DateTime? EndDate { get; set; }
        }
    }

}
