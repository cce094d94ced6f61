/*
 * Defines the request and response shapes for sales orders attached to a shipment: adding products
 * to an order, creating and updating a sale, and reading one back with its lines and stock rows. A
 * line's quantity is never sent by the caller. Detail.Item.Qty is the number of stock rows on the
 * line, and Main.Item.TotalPrice multiplies it by UnitPrice. MainObj turns its stored EN_Type and
 * EN_Status integers into packing enums on each read. OrderAddress gives a paged keyword query and
 * the order, delivery and invoice data it returns.
 */
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Models.Order;
using static ZendeVio.Core.Models.Product;
using System.Transactions;
using type = ZendeVio.Core.Enums.Packing.Type;
using status = ZendeVio.Core.Enums.Packing.Status;
namespace ZendeVio.Admin.Models
{
    /// <summary>
    /// A grouping type only. The nested classes carry all the data.
    /// </summary>
    public class PackingSaleOrder
    {
        public PackingSaleOrder()
        {

        }

        public class Main
        {
            public Main()
            {

            }

            /// <summary>
            /// Names the target order by OrderId and the products to add to it.
            /// </summary>
            public class AddProductObj
            {
                /// <summary>
                /// 出貨配送單
                /// </summary>
                public long OrderId { get; set; }
                /// <summary>
                /// 加入銷售品項
                /// </summary>
                public List<ListItem> Products { get; set; }
            }

            /// <summary>
            /// Carries no quantity field. Each Detail.CreateObj lists the stocks it claims, and the
            /// read side derives the quantity from that count.
            /// </summary>
            public class CreateObj
            {
                /// <summary>
                /// 配送日期
                /// <para>精確到時和分</para>
                /// </summary>
                public DateTime ShippingDate { get; set; }
                public DeliveryObj Delivery { get; set; }

                public int EN_PayMethod { get; set; }
                public int EN_PaymentStatus { get; set; }
                public DateTime? PaymentDatetime { get; set; }
                public InvoiceObj Invoice { get; set; }
                public List<Detail.CreateObj> Details { get; set; }
                public string Memo { get; set; }
            }

            /// <summary>
            /// Same fields as CreateObj plus the Id of the sale being replaced, including the full
            /// Details list.
            /// </summary>
            public class UpdateObj
            {
                public long Id { get; set; }
                public DateTime ShippingDate { get; set; }
                public DeliveryObj Delivery { get; set; }

                public int EN_PayMethod { get; set; }
                public int EN_PaymentStatus { get; set; }
                public DateTime? PaymentDatetime { get; set; }
                public InvoiceObj Invoice { get; set; }
                public List<Detail.CreateObj> Details { get; set; }
                public string Memo { get; set; }
            }

            /// <summary>
            /// Read model of one sale, with delivery, invoice, lines and audit names.
            /// </summary>
            public class Item
            {
                public long Id { get; set; }
                public DateTime ShippingDate { get; set; }

                public int EN_PayMethod { get; set; }
                public int EN_PaymentStatus { get; set; }
                public DateTime? PaymentDatetime { get; set; }
                public string Memo { get; set; }
                public DeliveryObj Delivery { get; set; }
                public InvoiceObj Invoice { get; set; }
                public List<Detail.Item> Details { get; set; }
                /// <summary>
                /// Example: one line with UnitPrice 1200 and 3 stock rows, plus one with UnitPrice
                /// 500 and 1 stock row, gives 3600 + 500 = 4100. Null or empty Details gives 0.
                /// </summary>
                public int TotalPrice
                {
                    get
                    {
                        if (Details != null && Details.Count > 0)
                        {
                            return Details.Sum(o => o.UnitPrice * o.Qty);
                        }
                        return 0;
                    }
                }

                public DateTime CreateDatetime { get; set; }
                public DateTime? ModifyDatetime { get; set; }
                public string? CreatorName { get; set; }
                public string? ModifierName { get; set; }
            }
        }

        public class Detail
        {
            public Detail()
            {

            }

            public class Item
            {
                public long Id { get; set; }
                public long OrderId { get; set; }
                public long ProductId { get; set; }
                public long? SeatWidthAttrId { get; set; }
                public string SeatWidthAttrName { get; set; }

                public string ProductName { get; set; }
                public string ProductCode { get; set; }
                public string CoverImage { get; set; }

                public int UnitPrice { get; set; }

                public List<DetailStock.Item> Stocks { get; set; }
                /// <summary>
                /// Each stock row counts as one unit, so an empty list gives 0. Stocks must not be
                /// null when this is read, and TotalPrice reads it for every line.
                /// </summary>
                public int Qty
                {
                    get
                    {
                        return Stocks.Count;
                    }
                }
            }

            public class CreateObj
            {
                public long ProductId { get; set; }
                public long? SeatWidthAttrId { get; set; }
                public int UnitPrice { get; set; }
                public List<DetailStock.CreateObj> Stocks { get; set; }
            }
        }

        public class DetailStock
        {
            public DetailStock()
            {

            }

            public class Item
            {
                public long Id { get; set; }
                public long OrderDetailId { get; set; }
                public long StockId { get; set; }
                public string PropertyNo { get; set; }

                public long ProductId { get; set; }
                public long? SeatWidthAttrId { get; set; }
                public short Status { get; set; }
                public bool ckd { get; set; }
            }

            public class CreateObj
            {
                /// <summary>
                /// 庫存系統編碼
                /// <para>只有 EN_Type = 2 下才有</para>
                /// </summary>
                public long StockId { get; set; }
                public string? PropertyNo { get; set; }
            }
        }

        /// <summary>
        /// Type and Status are parsed again from EN_Type and EN_Status on every access. A number
        /// not defined in the enum still casts, and its string form is just the digits.
        /// </summary>
        public class MainObj
        {
            public long Id { get; set; }

            public int EN_Type { get; set; }
            public type Type => (type)Enum.Parse(typeof(type), this.EN_Type.ToString());
            public string TypeString => Type.ToString();

            public long OrderMainId { get; set; }
            public string? PackingNum { get; set; }
            public DateTime ScheduleDate { get; set; }
            public DateTime? QcDate { get; set; }
            public DateTime? ShippingDate { get; set; }
            public string Receipts { get; set; }
            public DateTime? ReceivedDate { get; set; }
            public int EN_Status { get; set; }
            public status Status => (status)Enum.Parse(typeof(status), this.EN_Status.ToString());
            public string StatusString => Status.ToString();
            public int Is_CarryBed { get; set; }
            public string? Memo { get; set; }
            public DateTime CreateDatetime { get; set; }
            public DateTime? ModifyDatetime { get; set; }
            public string? CreatorName { get; set; }
            public string? ModifierName { get; set; }
        }

        public class OrderAddress
        {
            public OrderAddress()
            {

            }

            /// <summary>
            /// Keyword search with 1-based style paging fields. The paging meaning depends on the
            /// consumer.
            /// </summary>
            public class Query
            {
                /// <summary>
                /// 關鍵字 
                /// <para>姓名|手機號碼|地  址</para>
                /// </summary>
                public string Keyword { get; set; }
                #region 分頁
                /// <summary>
                /// 要拿取的頁碼
                /// </summary>
                public int CurrentPage { get; set; }
                /// <summary>
                /// 單頁筆數
                /// </summary>
                public int PageSize { get; set; }
                #endregion
            }

            /// <summary>
            /// One match from the address search: order number, tenant, shipping date, and the
            /// delivery, payment and invoice data that can be reused for a new sale.
            /// </summary>
            public class ResultItem
            {
                public string OrderNum { get; set; }
                public string TenantName { get; set; }
                public string TenantMobile { get; set; }
                public DateTime? ShippingDate { get; set; }
                public DeliveryObj Delivery { get; set; }

                public int EN_PayMethod { get; set; }
                public int EN_PaymentStatus { get; set; }
                public DateTime? PaymentDatetime { get; set; }

                public InvoiceObj Invoice { get; set; }
            }


        }
    }
}
