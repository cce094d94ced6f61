namespace ZendeVio.Core.Enums
{
    public class Product
    {
        /// <summary>
        /// 商品狀態.
        /// </summary>
        public enum Status
        {
            下架 = 0,
            上架 = 1
        }

        /// <summary>
        /// 商品屬性.
        /// </summary>
        public enum ProductType
        {
            /// <summary>
            /// 單品
            /// </summary>
            單品 = 100,

            /// <summary>
            /// 組合品
            /// </summary>
            組合 = 200,
        }

        /// <summary>
        /// 是否必選商品附屬屬性.
        /// </summary>
        public enum RequiredAddition
        {
            非必選 = 0,

            必選 = 1
        }


        public enum Recovery
        {
            否 = 0,
            是 = 1
        }

        /// <summary>
        /// 是否為續租可用商品.
        /// </summary>
        public enum RenewCharged
        {
            否 = 0,
            是 = 1,
        }
    }
}
