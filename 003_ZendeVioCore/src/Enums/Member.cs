/*
 * Status members have no explicit values, so 鎖定 is 0 and 正常 is 1. FixId pins ADMIN to 1.
 */
namespace ZendeVio.Core.Enums
{
    public class Member
    {
        public enum Status
        {
            鎖定,
            正常
        }

        /// <summary>
        /// 固定ID
        /// </summary>
        public enum FixId
        {
            /// <summary>
            /// 管理員
            /// </summary>
            ADMIN = 1
        }
    }
}
