/*
 * Describes one product line of a sale order. It keeps the product's name, code and image on the
 * line itself, next to ProductId.
 */
using System;

namespace ZendeVio.Core.Entities;

public class SaleOrderDetail : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }
    /// <summary>
    /// 銷售訂單PK
    /// </summary>
    public long OrderId { get; set; }
    
    public long ProductId { get; set; }
    /// <summary>
    /// 手把寬度屬性Id
    /// </summary>
    public long? SeatWidthAttrId { get; set; }
    /// <summary>
    /// 品名
    /// </summary>
    public string ProductName { get; set; } = null!;
    /// <summary>
    /// 料號
    /// </summary>
    public string? ProductCode { get; set; }
    /// <summary>
    /// 主圖片Src
    /// </summary>
    public string? CoverImage { get; set; }

    /// <summary>
    /// UnitPrice and Qty are stored separately and the line keeps no total, so a line total has to
    /// be derived from them.
    /// </summary>
    public int UnitPrice { get; set; }

    public int Qty { get; set; }
    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
