using System;

namespace ZendeVio.Core.Enums
{
    /// <summary>
    /// 商品屬性.
    /// </summary>
    public class ProductAttributes
    {
        /// <summary>
        /// 類型.
        /// </summary>
        public enum Type
        {
            /// <summary>
            /// 座寬.
            /// </summary>
            座寬 = 100,


            // ----------------- 代工規格 ------------------
            /// <summary>
            /// 代工輔具尺寸
            /// </summary>
            代工_尺寸 = 200

        }

        /// <summary>
        /// 狀態 (EN_Status): only 啟用 rows are offered.
        /// </summary>
        public enum StatusCode
        {
            啟用 = 1,
        }
    }
}
