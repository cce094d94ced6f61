namespace ZendeVio.Core.Entities;

/// <summary>
/// 最新消息公布
/// </summary>
public class News : IBaseEntity
{
    public long Id { get; set; }

    /// <summary>
    /// 排序
    /// </summary>
    public int Sort { get; set; }

    public string Title { get; set; }

    /// <summary>
    /// 簡短文字
    /// </summary>
    public string Brief { get; set; }

    /// <summary>
    /// 內文文字全載
    /// </summary>
    public string Content { get; set; }

    /// <summary>
    /// 圖片
    /// </summary>
    public string ImgSrc { get; set; }

    /// <summary>
    /// 消息日期
    /// </summary>
    public DateTime IssueDate { get; set; }

    /// <summary>
    /// 開始顯示時間
    /// </summary>
    public DateTime? StartDatetime { get; set; }

    /// <summary>
    /// 結束顯示時間
    /// </summary>
    public DateTime? EndDatetime { get; set; }

    public short Status { get; set; }

    public long CreatorId { get; set; }

    public DateTime CreateDatetime { get; set; }

    public long? ModifierId { get; set; }

    public DateTime? ModifyDatetime { get; set; }

    public DateTime? DeleteDatetime { get; set; }
}
