/*
 * Report codes: charge types for user orders, operating result types, reconciliation categories
 * and a 0/1 reconciled flag. UserOrder and Operating are nested classes that scope their enums by
 * name.
 */
namespace ZendeVio.Core.Enums;

public class Report
{
    public class UserOrder
    {
        public enum ChargeType
        {
            租金 = 100,
            加租 = 200,
            加購 = 300,
            耗材費 = 400,
            押金 = 500,
            押金退還 = 600,
            運費 = 700,
            維修費 = 800
        }
    }
    
    public class Operating
    {
        public enum ResultType
        {
            訂單 = 100,
            其它_運費 = 200,
            其它_維修費 = 300,
        }
    }

    public enum VerifiedType
    {
        租賃 = 100,
        維修 = 200,
        銷售 = 300,
        運費 = 400,
        耗材 = 500
    }

    public enum Verified
    {
        未對帳 = 0,
        已對帳 = 1
    }
}
