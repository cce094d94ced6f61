using System;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Head record of a rental order; the tenant's contact details are copied onto it, so they are not
/// affected by later profile changes.
/// </summary>
public class OrderMain : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Human-readable order number, taken from the Sequence record whose EN_Type is 1.
    /// </summary>
    public string OrderNum { get; set; } = null!;
    /// <summary>
    /// 原始上架訂單編號<br/>
    /// 用於計算相關合約天期
    /// </summary>
    public long? OriginalId { get; set; }
    /// <summary>
    /// 訂單類型<br/>
    /// 1:租賃訂單<br/>
    /// 11:銷售訂單<br/>
    /// 21:點收備品單<br/>
    /// 31:清點受贈備品單
    /// </summary>
    public int EN_Type { get; set; }
    /// <summary>
    /// UserId is the account that placed the order, which may differ from the tenant;
    /// TenantRelation records how the two are related.
    /// </summary>
    public long UserId { get; set; }
    /// <summary>
    /// 租賃者基本資料 [begin]
    /// </summary>
    public string TenantName { get; set; } = null!;
    public string? TenantPhone { get; set; }
    public string TenantMobile { get; set; } = null!;
    public string TenantZipCode { get; set; } = null!;
    public string TenantCounty { get; set; } = null!;
    public string TenantCity { get; set; } = null!;
    public string TenantAddress { get; set; } = null!;
    /// <summary>
    /// Email
    /// </summary>
    public string Email { get; set; } = null!;
    /// <summary>
    /// 使用者與租賃者關係
    /// </summary>
    public string? TenantRelation { get; set; }
    /// <summary>
    /// 類型介於1-2之間<br/>
    /// 1:自用(被照護者使用)<br/>
    /// 2:他用(被照護者之外的人使用)
    /// </summary>
    public int EN_RentedFor { get; set; }
    /// <summary>
    /// 租賃者基本資料 [end]
    /// </summary>
    /// <summary>
    /// 超商運費
    /// </summary>
    public int StoreOtherFee { get; set; }
    /// <summary>
    /// 付款方式<br/>
    /// 1: 簽單付款<br/>
    /// 2: 線上刷卡<br/>
    /// 3: ATM<br/>
    /// 4: EMM多元商業代碼
    /// </summary>
    public int EN_PayMethod { get; set; }
    /// <summary>
    /// 出貨方式<br/>
    /// 1: 宅配<br/>
    /// 2: 超商
    /// </summary>
    public int EN_ShippingMethod { get; set; }
    /// <summary>
    /// 提貨門市
    /// </summary>
    public long OwnerStoreId { get; set; }
    /// <summary>
    /// 發票類型<br/>
    /// 1: 二聯<br/>
    /// 2: 三聯
    /// </summary>
    public int EN_BillType { get; set; }
    /// <summary>
    /// 發票開立<br/>
    /// 1: 紙本發票<br/>
    /// 2: 電子發票
    /// </summary>
    public int EN_InvoiceType { get; set; }
    /// <summary>
    /// 手機條碼
    /// </summary>
    public string? MobileBarcode { get; set; }
    /// <summary>
    /// 統一編號
    /// </summary>
    public string? InvoiceTaxNo { get; set; }
    /// <summary>
    /// 發票抬頭
    /// </summary>
    public string? InvoiceTitle { get; set; }
    /// <summary>
    /// 訂單狀態<br/>
    /// 0:建單<br/>
    /// 1:進行中<br/>
    /// 2:進行中(已完成部分撿貨) ?<br/>
    /// 3:已完成訂單(已撿貨/庫存不足)<br/>
    /// 4:出貨<br/>
    /// 5:使用中 ?<br/>
    /// 9:不成立 ?<br/>
    /// </summary>
    public int EN_Status { get; set; }
    /// <summary>
    /// 付款狀態<br/>
    /// 0:待付款<br/>
    /// 1:已付款<br/>
    /// 2:額度不足<br/>
    /// 3:付款錯誤<br/>
    /// 4:退費中 ?<br/>
    /// 5:已退費 ?<br/>
    /// 6:取消付款 ?<br/>
    /// </summary>
    public int EN_PaymentStatus { get; set; }
    /// <summary>
    /// 付款日期
    /// </summary>
    public DateTime? PaymentDatetime { get; set; }
    /// <summary>
    /// 訂單來源<br/>
    /// 1: PC版<br/>
    /// 2: Mobile版
    /// </summary>
    public int EN_Source { get; set; }
    /// <summary>
    /// ***但前台顯示
    /// </summary>
    public string? Remark { get; set; }
    public string? Memo { get; set; }
    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    /// <summary>
    /// All entities carry the same audit fields: CreatorId is required, modification fields stay
    /// null until an edit, and a set DeleteDatetime hides the row.
    /// </summary>
    public DateTime? DeleteDatetime { get; set; }
}
