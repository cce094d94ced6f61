using System;

namespace ZendeVio.Core.Enums
{
    /// <summary>
    /// Type uses 100 for account mail and 1100-1300 for payment and expiry notices. Method chooses
    /// the sending channel separately from the notice type.
    /// </summary>
    public class Notify
    {
        /// <summary>
        /// 通知類型檔
        /// </summary>
        public enum Type
        {
            /// <summary>
            /// 重新設定密碼
            /// </summary>
            重新設定密碼 = 100,
            /// <summary>
            /// 付款通知
            /// </summary>
            付款通知 = 1100,
            /// <summary>
            /// 即將到期通知
            /// </summary>
            即將到期通知 = 1200,
            /// <summary>
            /// 已到期通知
            /// </summary>
            已到期通知 = 1300,
        }

        /// <summary>
        /// 通知管道
        /// </summary>
        public enum Method
        {
            Sms = 100,
            Email = 200,
        }
    }
}
