/*
 * Export models for the recycle list, in which dates and enum names are carried as ready-made
 * strings instead of being computed. Each row carries its regular and OEM order lines with their
 * stock units, and ScheduleDateItem pairs an Id with a nullable DateTime.
 */
using static ZendeVio.Core.Enums.Recycle;

namespace ZendeVio.Admin.Models;

public partial class Recycle
{
    public partial class Input
    {
        public class ScheduleDateItem
        {
            public long Id { get; set; }
            public DateTime? dd { get; set; }
        }
        /// <summary>
        /// Unlike RecycleListItem, every date here is a string and each String label is a settable
        /// property, so the text written is whatever the code filling the row puts in; the EN_
        /// integers are kept beside them.
        /// </summary>
        public class ExportListItem
        {
            public int EN_RecycleType { get; set; }
            public string RecycleTypeString { get; set; }
            public string RecycleNum { get; set; }
            public string ApplyDate { get; set; }
            public string ScheduleDate { get; set; }
            public string QcDate { get; set; }
            public int Is_Refund { get; set; }
            public string RefundDate { get; set; }
            public string StatusString { get; set; }
            public string Receiver { get; set; }
            public string Mobile { get; set; }
            public string ReturnStoreName { get; set; }
            public string ZipCode { get; set; }
            public string County { get; set; }
            public string City { get; set; }
            public string Address { get; set; }
            public string OrderNum { get; set; }
            public int EN_ShippingMethod { get; set; }
            public string ShippingMethodString { get; set; }
            public int EN_RentedFor { get; set; }
            public string RentedForString { get; set; }
            public int EN_Source { get; set; }
            public string SourceString { get; set; }
            public string OwnerStoreName { get; set; }
            public List<ExportOrderDetailItem> OrderDetails { get; set; }
            /// <summary>
            /// Deposit is a stored integer here, not derived from OrderDetails as it is in
            /// RecycleListItem.
            /// </summary>
            public int Deposit { get; set; }
            public string OemMarketName { get; set; }
            public List<ExportOemDetailItem> OemDetails { get; set; }
        }
        public class ExportOrderDetailItem
        {
            public int Qty { get; set; }
            public string ProductCode { get; set; }
            public long ParentProductId { get; set; }
            public long ProductId { get; set; }
            /// <summary>
            /// Stocks uses the same Core.Models.OrderDetail.DetailStock type as
            /// Input.RecycleDetailItem.
            /// </summary>
            public List<Core.Models.OrderDetail.DetailStock> Stocks { get; set; }
        }
        public class ExportOemDetailItem
        {
            public long ProductId { get; set; }
            public string ProductCode { get; set; }
            public int Qty { get; set; }
            /// <summary>
            /// OEM lines take their stocks from the Oem.OrderDetailStock output item type instead.
            /// </summary>
            public List<Oem.OrderDetailStock.Output.Item> Stocks { get; set; }
        }
    }
}
