/*
 * Carries product attribute data between the admin API and its callers. Create and Update hold the
 * same editable fields (type code, sort order, name, status), and Update adds the Id of the record
 * to change. On the output side, ListItem returns those fields with the Id, and Item adds creation
 * and modification times and the names of the admins who made them. None of the types hold logic.
 */
using ZendeVio.Core.Enums;

namespace ZendeVio.Admin.Models
{
    public class ProductAttributes
    {
        public ProductAttributes()
        {

        }

        public class Input
        {
            public Input()
            {

            }

            /// <summary>
            /// Has no Id, because the record does not exist yet.
            /// </summary>
            public class Create
            {
                /// <summary>
                /// 屬性類型
                /// </summary>
                public int EN_Type { get; set; }
                /// <summary>
                /// 排序
                /// </summary>
                public int Sort { get; set; }
                /// <summary>
                /// 屬性名稱
                /// </summary>
                public string Name { get; set; }
                /// <summary>
                /// 狀態
                /// </summary>
                public short EN_Status { get; set; }
            }

            /// <summary>
            /// Matches Create field for field, plus the Id that selects the record to overwrite.
            /// </summary>
            public class Update
            {
                /// <summary>
                /// 系統編號
                /// </summary>
                public long Id { get; set; }
                /// <summary>
                /// 屬性類型
                /// </summary>
                public int EN_Type { get; set; }
                /// <summary>
                /// 排序
                /// </summary>
                public int Sort { get; set; }
                /// <summary>
                /// 屬性名稱
                /// </summary>
                public string Name { get; set; }
                /// <summary>
                /// 狀態
                /// </summary>
                public short EN_Status { get; set; }
            }
        }

        public class Output
        {
            public Output()
            {

            }

            /// <summary>
            /// Lighter shape for lists, without the audit fields that Item adds.
            /// </summary>
            public class ListItem
            {
                public long Id { get; set; }
                /// <summary>
                /// 屬性類型
                /// </summary>
                public int EN_Type { get; set; }
                /// <summary>
                /// 排序
                /// </summary>
                public int Sort { get; set; }
                /// <summary>
                /// 屬性名稱
                /// </summary>
                public string Name { get; set; }
                /// <summary>
                /// 狀態
                /// </summary>
                public short EN_Status { get; set; }
            }

            /// <summary>
            /// Full single record. ModifyDatetime is nullable, so a record never edited has no
            /// modification time.
            /// </summary>
            public class Item
            {
                public long Id { get; set; }
                /// <summary>
                /// 屬性類型
                /// </summary>
                public int EN_Type { get; set; }
                /// <summary>
                /// 排序
                /// </summary>
                public int Sort { get; set; }
                /// <summary>
                /// 屬性名稱
                /// </summary>
                public string Name { get; set; }
                /// <summary>
                /// 狀態
                /// </summary>
                public short EN_Status { get; set; }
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
