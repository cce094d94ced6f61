/*
 * Report enums. UserOrder.ChargeType and Operating.ResultType classify report rows, while Verified
 * (0 or 1) and VerifiedType describe reconciliation.
 */
namespace ZendeVio.Core.Enums
{
    public class Report
    {
        /// <summary>
        /// 直客訂單報表.
        /// </summary>
        public class UserOrder
        {
            /// <summary>
            /// 結果類型.
            /// </summary>
            public enum ChargeType
            {
                /// <summary>
                /// Codes rise in steps of 100, from 租金 at 100 to 維修費 at 800.
                /// </summary>
                租金 = 100,
                加租 = 200,
                加購 = 300,
                耗材費 = 400,
                押金 = 500,
                押金退還 = 600,
                運費 = 700,
                維修費 = 800,
            }
        }

        /// <summary>
        /// 營運報表.
        /// </summary>
        public class Operating
        {
            /// <summary>
            /// 結果類型.
            /// </summary>
            public enum ResultType
            {
                訂單 = 100,
                /// <summary>
                /// These do not share numbers with OrderOther.Type, where 運費 is 100 and 維修費 is 200.
                /// </summary>
                其它_運費 = 200,
                其它_維修費 = 300,
            }
        }

        /// <summary>
        /// 是否對帳.
        /// </summary>
        public enum Verified
        {
            未對帳 = 0,
            已對帳 = 1
        }

        /// <summary>
        /// 對帳類型.
        /// </summary>
        public enum VerifiedType
        {
            /// <summary>
            /// VerifiedType runs from 100 to 500 in steps of 100, separate from the 0/1 Verified
            /// flag above.
            /// </summary>
            租賃 = 100,
            維修 = 200,
            銷售 = 300,
            運費 = 400,
            耗材 = 500
        }
    }
}
