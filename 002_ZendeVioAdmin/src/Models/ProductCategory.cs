using ZendeVio.Core.Enums;

namespace ZendeVio.Admin.Models
{
    /// <summary>
    /// Models for product categories, which form a tree through ParentId.
    /// </summary>
    public class ProductCategory
    {
        public ProductCategory()
        {
        }

        /// <summary>
        /// Request shapes for category create and update.
        /// </summary>
        public class Input
        {
            public Input()
            {
            }

            /// <summary>
            /// New category; a null ParentId places it at the top level, and ImgSrc may be left
            /// null when there is no image.
            /// </summary>
            public class Create
            {
                /// <summary>
                /// 父系統編號
                /// </summary>
                public long? ParentId { get; set; }
                /// <summary>
                /// 排序
                /// </summary>
                public int Sort { get; set; }
                /// <summary>
                /// 分類名稱
                /// </summary>
                public string Name { get; set; }
                /// <summary>
                /// 圖片路徑
                /// </summary>
                public string? ImgSrc { get; set; }
                /// <summary>
                /// 狀態
                /// </summary>
                public short Status { get; set; }
            }

            /// <summary>
            /// Same fields as Create plus Id; changing ParentId moves the category to another
            /// parent.
            /// </summary>
            public class Update
            {
                /// <summary>
                /// 系統編號
                /// </summary>
                public long Id { get; set; }
                /// <summary>
                /// 父系統編號
                /// </summary>
                public long? ParentId { get; set; }
                /// <summary>
                /// 排序
                /// </summary>
                public int Sort { get; set; }
                /// <summary>
                /// 分類名稱
                /// </summary>
                public string Name { get; set; }
                /// <summary>
                /// 圖片路徑
                /// </summary>
                public string? ImgSrc { get; set; }
                /// <summary>
                /// 狀態
                /// </summary>
                public short Status { get; set; }
            }
        }

        /// <summary>
        /// Response shapes for category screens.
        /// </summary>
        public class Output
        {
            public Output()
            {
            }

            /// <summary>
            /// Tree node for the category list; ltChild holds child nodes of the same type and may
            /// be null or empty for a leaf.
            /// </summary>
            public class ListItem
            {
                public long Id { get; set; }
                /// <summary>
                /// 父系統編號
                /// </summary>
                public long? ParentId { get; set; }
                /// <summary>
                /// 排序
                /// </summary>
                public int Sort { get; set; }
                /// <summary>
                /// 分類名稱
                /// </summary>
                public string Name { get; set; }
                /// <summary>
                /// 圖片路徑
                /// </summary>
                public string? ImgSrc { get; set; }
                /// <summary>
                /// 狀態
                /// </summary>
                public short Status { get; set; }
                /// <summary>
                /// 子分類
                /// </summary>
                public List<ProductCategory.Output.ListItem> ltChild { get; set; }
            }

            /// <summary>
            /// Full single-category record with audit fields; ModifyDatetime is null until the
            /// first change.
            /// </summary>
            public class Item
            {
                public long Id { get; set; }
                /// <summary>
                /// 父系統編號
                /// </summary>
                public long? ParentId { get; set; }
                /// <summary>
                /// 排序
                /// </summary>
                public int Sort { get; set; }
                /// <summary>
                /// 分類名稱
                /// </summary>
                public string Name { get; set; }
                /// <summary>
                /// 圖片路徑
                /// </summary>
                public string? ImgSrc { get; set; }
                /// <summary>
                /// 狀態
                /// </summary>
                public short Status { get; set; }
                /// <summary>
                /// 建立日期時間
                /// </summary>
                public DateTime CreateDatetime { get; set; }
                /// <summary>
                /// 修改日期時間
                /// </summary>
                public DateTime? ModifyDatetime { get; set; }
                /// <summary>
                /// 建立管理者姓名
                /// </summary>
                public string CreatorName { get; set; }
                /// <summary>
                /// 修改管理者姓名
                /// </summary>
                public string ModifierName { get; set; }
            }
        }
    }
}
