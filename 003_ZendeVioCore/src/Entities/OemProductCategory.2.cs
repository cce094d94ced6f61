/*
 * Stores a sortable, named product category owned by one market, with a status where 1 shows it
 * and 0 marks it deleted.
 */
namespace ZendeVio.Core.Entities;

/// <summary>
/// 產品類別
/// </summary>
public class OemProductCategory : IBaseEntity
{
    public long Id { get; set; }

    /// <summary>
    /// Nullable, letting categories nest; a null value leaves the category with no parent.
    /// </summary>
    public long? ParentId { get; set; }

    /// <summary>
    /// 排序
    /// </summary>
    public int Sort { get; set; }

    /// <summary>
    /// 名稱
    /// </summary>
    public string Name { get; set; }

    public long MarketId { get; set; }

    /// <summary>
    /// 1=顯示（預設） 0=刪除
    /// </summary>
    public short Status { get; set; }

    public long CreatorId { get; set; }

    public DateTime CreateDatetime { get; set; }

    public long? ModifierId { get; set; }

    public DateTime? ModifyDatetime { get; set; }

    public DateTime? DeleteDatetime { get; set; }
}
