/*
 * Holds one order detail row for a store bill report, with tenant, owner store, product, period,
 * price and verification fields. OrderIds and OrderDetailIds start as empty lists, so callers can
 * add to them without a null check.
 */
using static ZendeVio.Core.Enums.OrderMain;

namespace ZendeVio.Admin.Models
{
    public class ReportStoreBill
    {
        public string OrderNum { get; set; }

        /// <summary>Order按結束租期分開</summary>
        public string GroupOrderNum { get { return OrderNum.Split('#')[0]; } }
        public long? OriginalMainId { get; set; }
        public string TenantName { get; set; }
        public string? DeliveryReceiver { get; set; }
        public long OwnerStoreId { get; set; }
        public string OwnerStoreName { get; set; }
        public long DetailId { get; set; }
        public long OrderId { get; set; }
        public long OriginalDetailId { get; set; }
        public long? ParentProductId { get; set; }
        public long ProductId { get; set; }
        public int EN_Recovery { get; set; }
        public string? SeatWidthAttrName { get; set; }
        public string? ProductCode { get; set; }
        public int EN_PeriodType { get; set; }
        public int UnitPrice { get; set; } = 0;
        public int Qty { get; set; } = 0;
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int Cost { get; set; } = 0;
        public int EN_BuyType { get; set; }
        public int EN_Status { get; set; }
        public int EN_Verified { get; set; }
        public DateTime? VerifiedMonth { get; set; }
        public List<long> OrderIds { get; set; } = new List<long>();
        public List<long> OrderDetailIds { get; set; } = new List<long>();
    }
    
}
