/*
 * Address Type (出貨, 回收, 發票 in steps of 100) and Elevator, where 未選 = -1 means no choice has been
 * made yet.
 */
using System;

namespace ZendeVio.Core.Enums
{
    /// <summary>
    /// 訂單地址.
    /// </summary>
    public class OrderAddress
    {
        /// <summary>
        /// 類型.
        /// </summary>
        public enum Type
        {
            出貨 = 100,
            回收 = 200,
            發票 = 300
        }

        public enum Elevator
        {
            未選 = -1,
            有電梯 = 100,
            無電梯 = 200,
        }
    }
}
