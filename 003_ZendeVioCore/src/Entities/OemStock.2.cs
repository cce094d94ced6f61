/*
 * Tracks one physical OEM unit: its product, property and product numbers, an optional seat-width
 * attribute, a cover image, a status and a remark. OrderMainId and OrderDetailId are nullable, so
 * a unit can exist before it is tied to an order; OemOrderDetailStock pairs units with order lines
 * as separate rows.
 */
namespace ZendeVio.Core.Entities
{
    /// <summary>
    /// 代廠編號表
    /// </summary>
    public class OemStock : IBaseEntity
    {
        public long Id { get; set; }

        /// <summary>
        /// 產品編號
        /// </summary>
        public long ProductId { get; set; }

        /// <summary>
        /// 佳醫固編號
        /// </summary>
        public string PropertyNo { get; set; }

        /// <summary>
        /// 座寬尺寸
        /// </summary>
        public long? SeatWidthAttrId { get; set; }

        /// <summary>
        /// 封面照
        /// </summary>
        public string CoverImage { get; set; }

        /// <summary>
        /// 產品號碼 
        /// </summary>
        public string AblNo { get; set; }

        public short Status { get; set; }

        /// <summary>
        /// 訂單Id
        /// </summary>
        public long? OrderMainId { get; set; }

        public long? OrderDetailId { get; set; }

        public long CreatorId { get; set; }

        public DateTime CreateDatetime { get; set; }

        public long? ModifierId { get; set; }

        public DateTime? ModifyDatetime { get; set; }

        public DateTime? DeleteDatetime { get; set; }

        public string Remark { get; set; }
    }
}
