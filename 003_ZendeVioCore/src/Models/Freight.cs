/*
 * Freight calculation models. Output lists the freight amount per type and area with its zip code.
 * Order carries an order's shipping method, zip code, charge flags, elevator and floor values, and
 * the per-item results. DetailItem carries item ids and receives the delivery and takeback
 * freightage and floor fees per item. RenewTakeback holds one takeback freight and floor-fee
 * difference per main product on renewal.
 */
using System.ComponentModel.DataAnnotations;

namespace ZendeVio.Core.Models;

public class Freight
{
    public class Output
    {
        public long TypeId { get; set; }
        public string TypeName { get; set; }
        public decimal Freightage { get; set; }
        public long AreaId { get; set; }
        public string AreaName { get; set; }
        public string Zip { get; set; }
    }

    public class Order
    {
        public int EN_ShippingMethod { get; set; }

        /// <summary>
        /// 期初寄送 & 單筆運送的郵遞區號(三碼)
        /// </summary>
        public string ZipCode { get; set; }

        /// <summary>
        /// No initializer is given, so ltDetailItems stays null until a caller assigns a list.
        /// </summary>
        public List<DetailItem> ltDetailItems { get; set; }

        /// <summary>
        /// 是否計算配送運費 / 取回運費
        /// </summary>
        public bool IsChargeDeliveryFreight { get; set; } = true;
        public bool IsChargeTakebackFreight { get; set; } = true;

        /// <summary>
        /// 配送 / 取回地址的電梯狀態與樓層 (樓層費用)
        /// </summary>
        public int DeliveryEN_Elevator { get; set; } = -1;
        public int DeliveryFloor { get; set; } = -1;
        public int TakebackEN_Elevator { get; set; } = -1;
        public int TakebackFloor { get; set; } = -1;

        /// <summary>
        /// 配送與取回都是同一個地址, 樓層與電梯狀態取自配送地址
        /// </summary>
        public void SetFloor(Models.Order.DeliveryObj delivery)
        {
            // A null delivery leaves the current elevator and floor values unchanged, so they
            // remain -1 if nothing set them earlier.
            if (delivery == null)
                return;
            // The chained assignment copies each delivery value to both sides. For example, Floor
            // 5 with EN_Elevator 1 gives DeliveryFloor = TakebackFloor = 5 and both elevator
            // fields 1.
            this.DeliveryEN_Elevator = this.TakebackEN_Elevator = delivery.EN_Elevator;
            this.DeliveryFloor = this.TakebackFloor = delivery.Floor;
        }

        public class DetailItem
        {
            public long ProductId { get; set; }
            public long? SeatWidthAttrId { get; set; }
            public string ProductName { get; set; }
            public long FreightTypeId { get; set; }
            public long DeliveryAreaId { get; set; }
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

            public decimal DeliveryFloorFee { get; set; }
            public decimal TakebackFloorFee { get; set; }
        }
    }

    /// <summary>
    /// 續租取回運費與樓層費的差額 (每個主產品一筆)
    /// </summary>
    public class RenewTakeback
    {
        public long DetailId { get; set; }
        public long ProductId { get; set; }
        public decimal Freightage { get; set; }
        public decimal FloorFee { get; set; }
    }

}
