namespace ZendeVio.Core.Enums
{
    /// <summary>
    /// 商品類別.
    /// </summary>
    public class ProductCategory
    {
        /// <summary>
        /// 類別狀態.
        /// </summary>
        public enum Status
        {
            /// <summary>
            /// 0 hides the category; an unset int field is therefore hidden.
            /// </summary>
            不顯示 = 0,
            顯示 = 1,
        }
    }
}
