using System;

namespace ZendeVio.Core.Entities;

/// <summary>
/// One line of a rental or sale order, holding a copy of the product's name, code, image and prices
/// as they were when ordered.
/// </summary>
public class OrderDetail : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }

    public long OrderId { get; set; }
    /// <summary>
    /// 原始上架編號<br/>
    /// 若因續租/轉租/回租/汰換而衍生的出貨項目，需要對應到original_id
    /// </summary>
    public long OriginalId { get; set; }
    /// <summary>
    /// 品項編號<br/>
    /// 若有組合商品，則會用此欄對應到父品號
    /// </summary>
    public long ParentProductId { get; set; }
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
    public long FreightTypeId { get; set; }
    /// <summary>
    /// 週期型態，介於1-3之間<br/>
    /// 1:月租<br/>
    /// 2:週租<br/>
    /// 3:購入<br/>
    /// 
    /// </summary>
    public int EN_PeriodType { get; set; }
    /// <summary>
    /// UnitPrice times Qty gives the line amount; for example 1200 × 2 = 2400.
    /// </summary>
    public int UnitPrice { get; set; }
    public int Qty { get; set; }
    /// <summary>
    /// 租賃起始日期
    /// </summary>
    public DateTime? StartDate { get; set; }
    /// <summary>
    /// 租賃截止日期
    /// </summary>
    public DateTime? EndDate { get; set; }
    /// <summary>
    /// 是否加送防漏氣墊
    /// </summary>
    public bool IsAddedAirMattress { get; set; }
    public int ConsumableFee { get; set; }
    /// <summary>
    /// Deposit and DepositRefund are kept apart, so a partial refund leaves the amount kept visible
    /// as their difference.
    /// </summary>
    public int Deposit { get; set; }
    /// <summary>
    /// 押金返還金額
    /// </summary>
    public int DepositRefund { get; set; }
    /// <summary>
    /// 成本
    /// </summary>
    public int Cost { get; set; }
    /// <summary>
    /// 物流費(送出)
    /// </summary>
    public decimal DeliveryFreightage { get; set; }
    /// <summary>
    /// 物流費(取回)
    /// </summary>
    public decimal TakebackFreightage { get; set; }
    /// <summary>
    /// 發貨點型式<br/>
    /// 1:供應商<br/>
    /// 2:門市<br/>
    /// 3:租轉購<br/>
    /// 4:二手轉新<br/>
    /// </summary>
    public int EN_ShipPlace { get; set; }
    /// <summary>
    /// 購買類型<br/>
    /// 1:新品<br/>
    /// 2:全新<br/>
    /// 3:二手新品<br/>
    /// 4:回租新品<br/>
    /// </summary>
    public int EN_BuyType { get; set; }
    /// <summary>
    /// 出貨狀態<br/>
    /// 0:待撿貨<br/>
    /// 1:部分已撿貨<br/>
    /// 2:待包裝(已撿貨/庫存不足)<br/>
    /// 3:配送中<br/>
    /// </summary>
    public int EN_Status { get; set; }
    /// <summary>
    /// 續租狀態<br/>
    /// 0:未申請<br/>
    /// 1:審核中<br/>
    /// 2:已續租<br/>
    /// 3:不續租<br/>
    /// </summary>
    public int EN_RenewStatus { get; set; }
    /// <summary>
    /// 會計已確認<br/>
    /// 0:未確認<br/>
    /// 1:已確認<br/>
    /// 9:報廢
    /// </summary>
    public int EN_Verified { get; set; }
    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
    /// <summary>
    /// Month in which accounting confirmed the line; set together with EN_Verified.
    /// </summary>
    public DateTime? VerifiedMonth { get; set; }

    // 備品相關欄位 [Begin]
    /// <summary>
    /// 備品送貨點型式<br/>
    /// 0:未送貨(正常品項)<br/>
    /// 1:廠商倉儲<br/>
    /// 2:備品單<br/>
    /// </summary>
    public int EN_FreightVerified { get; set; }
    /// <summary>
    /// Each verification flag below has its own month, so one line may be settled in different
    /// months for freight and for consumables.
    /// </summary>
    public DateTime? FreightVerifiedMonth { get; set; }
    /// <summary>
    /// 手消費用確認狀態<br/>
    /// 0:未送貨(正常品項)<br/>
    /// 1:廠商倉儲<br/>
    /// 2:從庫轉出<br/>
    /// </summary>
    public int EN_ConsumableFeeVerified { get; set; }
    public DateTime? ConsumableFeeVerifiedMonth { get; set; }
    // 備品相關欄位 [End]
}
