/*
 * Recycle enums: the Status of a recycle slip, its Type (租賃 or 代工), and the 0/1 flags CarryBed,
 * Refunded and BeginClean.
 */
using System;

namespace ZendeVio.Core.Enums
{
    public class Recycle
    {
        /// <summary>
        /// 回收狀態.
        /// </summary>
        public enum Status
        {
            待回收 = 100,
            申請中止回收 = 200,
            已回收 = 300,
            確認中止回收 = 400,
        }

        /// <summary>
        /// 類型.
        /// </summary>
        public enum Type
        {
            /// <summary>
            /// 租賃 = 100 and 代工 = 200 match the values of the same names in Packing.Type.
            /// </summary>
            租賃 = 100,
            代工 = 200,
        }


        /// <summary>
        /// 回家的時候要披床.
        /// </summary>
        public enum CarryBed
        {
            否 = 0,
            是 = 1,
        }

        /// <summary>
        /// 是否退款.
        /// </summary>
        public enum Refunded
        {
            未退款 = 0,
            已退款 = 1,
        }


        /// <summary>
        /// 是否要清潔.
        /// </summary>
        public enum BeginClean
        {
            否 = 0,
            是 = 1
        }
    }
}
