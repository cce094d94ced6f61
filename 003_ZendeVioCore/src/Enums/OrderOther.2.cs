/*
 * Codes for extra order charges: who is billed, what the charge is for, and which shipping change
 * applies.
 */
namespace ZendeVio.Core.Enums;

public class OrderOther
{
    public enum BillingTarget
    {
        客戶 = 100,
        門市 = 200
    }

    public enum Type
    {
        運費 = 100,
        維修費 = 200,
        耗材費 = 300,
    }

    public enum ShippingMethod
    {
        // 只有門市模式
        // 退租時由系統自動計算運費寫入
        更換歸還門市 = 400,
        更換回收地址 = 500,
        // 到店改到府
        // 新運費為「-」 or 差異寫入Other
        到店改到府 = 600,
        到府改到店 = 700,
        配送到店 = 800,
        退租加收運費 = 900,
    }
}
