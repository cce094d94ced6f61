using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeVio.Core.Entities;

/// <summary>
/// 其他計費項目
/// </summary>
public class OrderOther : IBaseEntity
{
    /// <summary>
    /// Extra charge on an order: EN_Type 0 freight, 1 repair. OrderAddressId records the install
    /// address for repair requests. Fee and FloorFee are decimal, with FloorFee starting at 0.
    /// EN_PaymentStatus is 0 unpaid or 1 paid, and VerifiedMonth holds the month the charge was
    /// confirmed.
    /// </summary>
    [Key]
    public long Id { get; set; }
    /// <summary> z租賃訂單 </summary>
    public long OrderId { get; set; }
    /// <summary> z租賃訂單明細 </summary>
    public long OrderDetailId { get; set; }
    /// <summary> z租賃訂單地址。報修需求記錄安裝地址id </summary>
    public long OrderAddressId { get; set; }
    /// <summary> 類型。0運費、1維修費 </summary>
    public int EN_Type { get; set; }
    /// <summary> 計費對象。0公司行號、1消費者 </summary>
    public int EN_BillingTarget { get; set; }
    /// <summary> 費用 </summary>
    public decimal Fee { get; set; }
    /// <summary> 樓層費 </summary>
    public decimal FloorFee { get; set; } = 0;
    /// <summary> 說明 </summary>
    public string Description { get; set; }
    /// <summary> 付款狀態。0未付款、1已付款 </summary>
    public int EN_PaymentStatus { get; set; }
    /// <summary> 付款時間 </summary>
    public DateTime? PaymentDatetime { get; set; }
    /// <summary> 到貨日期 </summary>
    public DateTime? RepaireDate { get; set; }
    /// <summary> 領貨方式。0宅配到府、1領貨到店 </summary>
    public int EN_ShippingMethod { get; set; }
    /// <summary> 已確認。0未勾選、1已勾選 </summary>
    public int EN_Verified { get; set; }
    /// <summary> 每月審核年月 </summary>
    public DateTime? VerifiedMonth { get; set; } = null;

    /// <summary> 備註 </summary>
    public string Memo { get; set; }
    /// <summary> 創建者ID </summary>
    public long CreatorId { get; set; }
    /// <summary> 創建時間 </summary>
    public DateTime CreateDatetime { get; set; }
    /// <summary> 修改者ID </summary>
    public long? ModifierId { get; set; }
    /// <summary> 修改時間 </summary>
    public DateTime? ModifyDatetime { get; set; }
    /// <summary> 刪除時間 </summary>
    public DateTime? DeleteDatetime { get; set; }
}
