using System;

namespace ZendeVio.Core.Enums
{
    /// <summary>
    /// 出貨單
    /// </summary>
    public class Packing
    {
        /// <summary>
        /// 出貨單類型.
        /// </summary>
        public enum Type
        {
            租賃 = 100,
            代工 = 200,
            銷售 = 300
        }

        /// <summary>
        /// 狀態.
        /// </summary>
        public enum Status
        {
            /// <summary>
            /// 申請出貨中止 300 falls between 出貨準備中 and 已出貨, so the numbers don't follow the flow. Test
            /// by member rather than by range.
            /// </summary>
            待出貨 = 100,
            出貨準備中 = 200,
            /// <summary>
            /// 來自 Client 請求合約. 後台按確認出貨中止 就更新為 確認出貨中止
            /// </summary>
            申請出貨中止 = 300,
            已出貨 = 400,
            /// <summary>
            /// 接到 Client 請求合約時的狀態
            /// </summary>
            確認出貨中止 = 500,
        }

        /// <summary>
        /// 是否要搬床.
        /// </summary>
        public enum CarryBed
        {
            否 = 0,
            是 = 1
        }

    }
}
