/*
 * Groups OEM enums. ChargeType lists charge kinds in steps of 100. The nested Stock class holds
 * EventType, the maintenance event codes, and BeginRepair, a 0/1 flag that marks an event as the
 * start of a repair.
 */
namespace ZendeVio.Core.Enums
{
    public class Oem
    {
        /// <summary>
        /// 代工輔具類型.
        /// </summary>
        public enum ChargeType
        {
            清消 = 100,
            出貨 = 200,
            收回 = 300,
            維修 = 400
        }


        public class Stock
        {
            /// <summary>
            /// 維修維護事件.
            /// </summary>
            public enum EventType
            {
                /// <summary>
                /// Codes come in groups of three per action (清消 100–300, 維修 400–600, 報廢 700–900);
                /// 售出 has only two steps.
                /// </summary>
                待確認清消 = 100,
                已確認清消 = 200,
                開始清消 = 300,

                待確認維修 = 400,
                已確認維修 = 500,
                開始維修 = 600,

                待確認報廢 = 700,
                已確認報廢 = 800,
                轉報廢 = 900,

                待確認售出 = 1000,
                已確認轉售出 = 1100,

                不清消轉可租用 = 1200,

                /// <summary>
                /// 9999 lies far outside the 100-step sequence, so it is numerically above every
                /// other event.
                /// </summary>
                轉可租用 =9999,
            }


            /// <summary>
            /// 是否為開始維修.
            /// 表示要填寫維修單.
            /// </summary>
            public enum BeginRepair
            {
                否 = 0,
                是 = 1
            }
        }
    }
}
