using ZendeVio.Admin.Models.Stock.Criteria;
using ZendeVio.Core.Enums;
using System;

namespace ZendeVio.Admin.Models
{
    /// <summary>
    /// Container for advertisement request and response shapes; the nested classes hold the data,
    /// the outer one has no members.
    /// </summary>
    public class Advertisement
    {
        /// <summary>
        /// Request bodies: Create has no Id, while Update carries the Id of the advertisement being
        /// changed.
        /// </summary>
        public class Input
        {
            /// <summary>
            /// Fields for a new advertisement; Status uses 1 for enabled and 2 for disabled, and
            /// both datetimes may be left null.
            /// </summary>
            public class Create
            {
                /// <summary>
                /// 廣告版位id
                /// </summary>
                public int PositionId { get; set; }
                /// <summary>
                /// 排序
                /// </summary>
                public int Sort { get; set; }
                /// <summary>
                /// 標題
                /// </summary>
                public string? Title { get; set; }
                /// <summary>
                /// 內容
                /// </summary>
                public string? Content { get; set; }
                /// <summary>
                /// PC圖片
                /// </summary>
                public string? PcImgSrc { get; set; }
                /// <summary>
                /// Mobile圖片
                /// </summary>
                public string? MobileImgSrc { get; set; }
                /// <summary>
                /// 圖片alt
                /// </summary>
                public string? ImgAlt { get; set; }
                /// <summary>
                /// 連結
                /// </summary>
                public string? Link { get; set; }
                /// <summary>
                /// 開始時間
                /// </summary>
                public DateTime? StartDatetime { get; set; }
                /// <summary>
                /// 結束時間
                /// </summary>
                public DateTime? EndDatetime { get; set; }
                /// <summary>
                /// 1:啟用 2:停用
                /// </summary>
                public short Status { get; set;}
            }
            /// <summary>
            /// Same fields as Create plus the Id that picks the record to change.
            /// </summary>
            public class Update
            {
                /// <summary>
                /// 廣告id
                /// </summary>
                public long Id { get; set; }
                /// <summary>
                /// 廣告版位id
                /// </summary>
                public int PositionId { get; set; }
                /// <summary>
                /// 排序
                /// </summary>
                public int Sort { get; set; }
                /// <summary>
                /// 標題
                /// </summary>
                public string? Title { get; set; }
                /// <summary>
                /// 內容
                /// </summary>
                public string? Content { get; set; }
                /// <summary>
                /// PC圖片
                /// </summary>
                public string? PcImgSrc { get; set; }
                /// <summary>
                /// Mobile圖片
                /// </summary>
                public string? MobileImgSrc { get; set; }
                /// <summary>
                /// 圖片alt
                /// </summary>
                public string? ImgAlt { get; set; }
                /// <summary>
                /// 連結
                /// </summary>
                public string? Link { get; set; }
                /// <summary>
                /// 開始時間
                /// </summary>
                public DateTime? StartDatetime { get; set; }
                /// <summary>
                /// 結束時間
                /// </summary>
                public DateTime? EndDatetime { get; set; }
                /// <summary>
                /// 1:啟用 2:停用
                /// </summary>
                public short Status { get; set; }
            }
        }
        /// <summary>
        /// Response shapes: ListItem leaves out Content for lists, and Item adds content plus audit
        /// fields for a single record.
        /// </summary>
        public class Output
        {
            /// <summary>
            /// List row without Content, so list responses do not carry the body text.
            /// </summary>
            public class ListItem
            {
                /// <summary>
                /// 廣告id
                /// </summary>
                public long Id { get; set; }
                /// <summary>
                /// 廣告版位id
                /// </summary>
                public int PositionId { get; set; }
                /// <summary>
                /// 排序
                /// </summary>
                public int Sort { get; set; }
                /// <summary>
                /// 標題
                /// </summary>
                public string? Title { get; set; }
                /// <summary>
                /// PC圖片
                /// </summary>
                public string? PcImgSrc { get; set; }
                /// <summary>
                /// Mobile圖片
                /// </summary>
                public string? MobileImgSrc { get; set; }
                /// <summary>
                /// 圖片alt
                /// </summary>
                public string? ImgAlt { get; set; }
                /// <summary>
                /// 連結
                /// </summary>
                public string? Link { get; set; }
                /// <summary>
                /// 開始時間
                /// </summary>
                public DateTime? StartDatetime { get; set; }
                /// <summary>
                /// 結束時間
                /// </summary>
                public DateTime? EndDatetime { get; set; }
                /// <summary>
                /// 1:啟用 2:停用
                /// </summary>
                public short Status { get; set; }
            }
            /// <summary>
            /// Full single-record view, including creation and modification times and the names of
            /// the creator and last modifier; ModifyDatetime is null when never changed.
            /// </summary>
            public class Item
            {
                /// <summary>
                /// 廣告id
                /// </summary>
                public long Id { get; set; }
                /// <summary>
                /// 廣告版位id
                /// </summary>
                public int PositionId { get; set; }
                /// <summary>
                /// 排序
                /// </summary>
                public int Sort { get; set; }
                /// <summary>
                /// 標題
                /// </summary>
                public string? Title { get; set; }
                /// <summary>
                /// 內容
                /// </summary>
                public string? Content { get; set; }
                /// <summary>
                /// PC圖片
                /// </summary>
                public string? PcImgSrc { get; set; }
                /// <summary>
                /// Mobile圖片
                /// </summary>
                public string? MobileImgSrc { get; set; }
                /// <summary>
                /// 圖片alt
                /// </summary>
                public string? ImgAlt { get; set; }
                /// <summary>
                /// 連結
                /// </summary>
                public string? Link { get; set; }
                /// <summary>
                /// 開始時間
                /// </summary>
                public DateTime? StartDatetime { get; set; }
                /// <summary>
                /// 結束時間
                /// </summary>
                public DateTime? EndDatetime { get; set; }
                /// <summary>
                /// 1:啟用 2:停用
                /// </summary>
                public short Status { get; set; }
                /// <summary>
                /// 建立時間
                /// </summary>
                public DateTime CreateDatetime { get; set; }
                /// <summary>
                /// 修改時間
                /// </summary>
                public DateTime? ModifyDatetime { get; set; }
                /// <summary>
                /// 建立者
                /// </summary>
                public string? CreatorName { get; set; }
                /// <summary>
                /// 修改者
                /// </summary>
                public string? ModifierName { get; set; }
            }
        }
    }
}
