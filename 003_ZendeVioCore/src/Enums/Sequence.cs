using System;

namespace ZendeVio.Core.Enums
{
    /// <summary>
    /// 流水序.
    /// </summary>
    public class Sequence
    {
        /// <summary>
        /// 流水序類型.
        /// </summary>
        public enum Type
        {
            /// <summary>
            /// 訂單.
            /// </summary>
            Order = 100,

            /// <summary>
            /// 出貨單.
            /// </summary>
            Packing = 200,

            /// <summary>
            /// 回收單.
            /// </summary>
            Recycle = 300,

            /// <summary>
            /// 續租訂單.
            /// </summary>
            RenewOrder = 400,

            /// <summary>
            /// 門市轉入訂單.
            /// </summary>
            Transfer = 500,
        }
    }
}
