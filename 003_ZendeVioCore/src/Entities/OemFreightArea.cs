/*
 * Defines a named shipping area for one market and model number, listing its members in ZipCodes
 * as a formatted string; status 0 marks a row deleted while it stays stored.
 */
namespace ZendeVio.Core.Entities;

public class OemFreightArea : IBaseEntity
{
    public long Id { get; set; }

    /// <summary>
    /// 名稱
    /// </summary>
    public string Name { get; set; }

    public string ModelNo { get; set; }

    /// <summary>
    /// 成員格式（比照市話規則）
    /// 部分地區：新北市：0,2,3,4
    /// 全區：市話規則
    /// </summary>
    public string ZipCodes { get; set; }

    public long MarketId { get; set; }

    /// <summary>
    /// 1=正常（預設值）
    /// 0=刪除
    /// </summary>
    public short Status { get; set; }

    public long CreatorId { get; set; }

    public DateTime CreateDatetime { get; set; }

    public long? ModifierId { get; set; }

    public DateTime? ModifyDatetime { get; set; }

    public DateTime? DeleteDatetime { get; set; }
}
