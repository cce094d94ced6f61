/*
 * Defines one named product attribute with a type code, a display order and an enabled flag, plus
 * audit stamps.
 */
using System;

namespace ZendeVio.Core.Entities;

public class ProductAttributes : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }
    /// <summary>
    /// 屬性類型(介於1-99之間)以千為單位加總<br/>
    /// 手把寬度
    /// </summary>
    public int EN_Type { get; set; }
    /// <summary>
    /// Sort orders the attributes. EN_Status is a short that holds 0 or 1 by convention, but any
    /// short value is accepted here.
    /// </summary>
    public int Sort { get; set; }
    public string Name { get; set; } = null!;
    /// <summary>
    /// 狀態<br/>
    /// [0:停用][1:啟用]
    /// </summary>
    public short EN_Status { get; set; }
    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
