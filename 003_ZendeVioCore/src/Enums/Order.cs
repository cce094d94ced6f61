/*
 * ListType gives the order-search tabs the codes 100, 200 and 300.
 */
namespace ZendeVio.Core.Enums
{
    public class Order
    {
        /// <summary>
        /// 訂單查詢頁籤.
        /// </summary>
        public enum ListType
        {
            租用中 = 100,
            即將結束租用 = 200,
            轉退租 = 300
        }
    }
}
