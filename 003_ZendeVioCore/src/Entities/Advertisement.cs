namespace ZendeVio.Core.Entities;

/// <summary>
/// 廣告
/// </summary>
public class Advertisement : IBaseEntity
{
    /// <summary>
    /// Ad shown in the slot given by PositionId, ordered by Sort.
    /// </summary>
    public long Id { get; set; }

    public int PositionId { get; set; }

    /// <summary>
    /// 排序
    /// </summary>
    public int Sort { get; set; }

    /// <summary>
    /// 系統名稱（前台不呈現）
    /// </summary>
    public string Title { get; set; }

    /// <summary>
    /// 廣告內容
    /// </summary>
    public string Content { get; set; }

    /// <summary>
    /// pc 顯示圖片
    /// </summary>
    public string PcImgSrc { get; set; }

    /// <summary>
    /// 手機顯示圖片
    /// </summary>
    public string MobileImgSrc { get; set; }

    /// <summary>
    /// 圖片文字
    /// </summary>
    public string ImgAlt { get; set; }

    public string Link { get; set; }

    /// <summary>
    /// 顯示時間_起（yyyy-MM-dd HH:mm:ss）
    /// </summary>
    public DateTime? StartDatetime { get; set; }

    /// <summary>
    /// 顯示時間_迄（yyyy-MM-dd HH:mm:ss）
    /// </summary>
    public DateTime? EndDatetime { get; set; }

    /// <summary>
    /// 0：不顯示（下架） 
    /// </summary>
    public short Status { get; set; }

    public long CreatorId { get; set; }

    public DateTime CreateDatetime { get; set; }

    public long? ModifierId { get; set; }

    public DateTime? ModifyDatetime { get; set; }

    /// <summary>
    /// Deletion is soft: a set DeleteDatetime marks the row deleted and the row is kept.
    /// </summary>
    public DateTime? DeleteDatetime { get; set; }
}
