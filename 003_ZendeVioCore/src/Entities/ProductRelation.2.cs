/*
 * Links a main product to a related product, either as a renewal replacement or as part of a
 * bundle, with audit stamps.
 */
using System;

namespace ZendeVio.Core.Entities;

public class ProductRelation : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }

    public long MainProductId { get; set; }
    public long ProductId { get; set; }
    /// <summary>
    /// 品項關聯類型<br/>
    /// 1:續租新品(<br/>
    /// 2:套裝品項
    /// </summary>
    public int EN_RelationType { get; set; }
    /// <summary>
    /// Gives how many units of ProductId one MainProductId includes.
    /// </summary>
    public int BundleQty { get; set; }
    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
