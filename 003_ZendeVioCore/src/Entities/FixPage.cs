/*
 * Stores a fixed content page with a sort order, title, body text and a short status, where the
 * existing comment marks 0 as hidden or taken down.
 */
namespace ZendeVio.Core.Entities;

public class FixPage : IBaseEntity
{
    public long Id { get; set; }

    /// <summary>
    /// 排序
    /// </summary>
    public int Sort { get; set; }

    public string Title { get; set; }

    /// <summary>
    /// 文字
    /// </summary>
    public string Content { get; set; }

    /// <summary>
    /// 0=不顯示（下架）
    /// </summary>
    public short Status { get; set; }

    public long CreatorId { get; set; }

    public DateTime CreateDatetime { get; set; }

    public long? ModifierId { get; set; }

    public DateTime? ModifyDatetime { get; set; }

    public DateTime? DeleteDatetime { get; set; }
}
