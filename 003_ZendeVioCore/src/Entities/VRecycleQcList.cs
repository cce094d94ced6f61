/*
 * Flat row model for a view listing recycled stock items to be confirmed. Each row joins one stock
 * unit (property number, seat width, status, store) with its product, recycle and order
 * references. It implements IBaseEntity and has only properties.
 */
using System;


namespace ZendeVio.Core.Entities
{
    /// <summary>
    /// 業者庫存-回收品確認清單 View
    /// </summary>
    public class VRecycleQcList : IBaseEntity
    {
        public long Id { get; set; }
        public DateTime CreateDatetime { get; set; }
        public long CreatorId { get; set; }
        public DateTime? DeleteDatetime { get; set; }
        public long? ModifierId { get; set; }
        public DateTime? ModifyDatetime { get; set; }
        public long StockId { get; set; }
        public int EN_RecycleType { get; set; }
        public long ProductId { get; set; }
        public string PropertyNo { get; set; }
        public long? SeatWidthAttrId { get; set; }
        public string SeatWidthAttrName { get; set; }
        /// <summary>
        /// EN_StockStatus is short, unlike the int EN_ fields, so assigning it from an int needs an
        /// explicit cast.
        /// </summary>
        public short EN_StockStatus { get; set; }
        public long StoreId { get; set; }
        /// <summary>
        /// Order and recycle links are nullable, so stock not tied to an order or recycle record
        /// maps with null here.
        /// </summary>
        public long? OrderMainId { get; set; }
        public long? OrderDetailId { get; set; }
        public long? RecycleMainId { get; set; }
        public string RecycleNum { get; set; }
        public string ProductName { get; set; }
        public string ProductCode { get; set; }
        public string CoverImage { get; set; }
        public int EN_Source { get; set; }
        public string OrderNum { get; set; }
        public long OwnerStoreId { get; set; }
        public string OwnerStoreName { get; set; }
    }
}
