/*
 * Holds the order-level codes: normal or renewal type, order and payment status, customer source,
 * who the rental is for, shipping method, bill and invoice types and pay method.
 */
namespace ZendeVio.Core.Enums;

public class OrderMain
{
    public enum Type
    {
        一般 = 100,
        續租 = 200
    }

    public enum Status
    {
        詢問中 = 100,
        待付款 = 200,
        待確認 = 210,
        待出貨 = 300,
        出貨準備中 = 400,
        訂單中止 = 500,
        已出貨 = 600,
        使用中 = 700,
        待結案 = 800,
        已結案 = 9999
    }

    public enum PaymentStatus
    {
        待付款 = 100,
        待確認 = 200,
        已付款 = 300,
    }

    public enum Source
    {
        直客 = 100,
        通路 = 200,
        通路轉介 = 300
    }

    public enum RentedFor
    {
        客人租用 = 100,
        門市展示 = 200
    }

    public enum ShippingMethod
    {
        到店自取及歸還 = 100,
        到府收送 = 200,
        龜山工廠自取及歸還 = 300,
        中和公司自取及歸還 = 400,
        /// <summary>
        /// Renewal takes 9999, set apart from the delivery methods at 100 to 400.
        /// </summary>
        續租 = 9999
    }

    public enum BillType
    {
        紙本 = 100,
        電子 = 200
    }

    public enum InvoiceType
    {
        二聯式 = 100,
        三聯式 = 200
    }

    public enum PayMethod
    {
        /// <summary>
        /// Pay method values skip 200 and 400.
        /// </summary>
        ATM轉帳 = 100,
        現金支付 = 300,
        月結 = 500
    }
}
