using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Rental order line. ParentProductId and ParentOrderDetailId start at -1 for a line with no
/// parent, and a child line names the line it sits under. OriginalId points at the earlier line on
/// renewal; it defaults to 0, not -1. StartDate and EndDate are null until set.
/// </summary>
public class OrderDetail : IBaseEntity
{
    /// <summary>
    /// UnitPrice, Deposit, DepositRefund, ConsumableFee and Cost are ints, while the two freight
    /// and two floor fees are decimal, so sums across them come out decimal. EN_Verified,
    /// EN_FreightVerified and EN_ConsumableFeeVerified each pair with their own month field, so
    /// rent, freight and consumables are reviewed per month independently.
    /// </summary>
    [Key]
    public long Id { get; set; }
    /// <summary> z租賃訂單 </summary>
    public long OrderId { get; set; }
    /// <summary> 原租賃明細id，續訂時用 </summary>
    public long OriginalId { get; set; }

    /// <summary> 父層_產品id </summary>
    public long ParentProductId { get; set; } = -1;
    /// <summary> 父層_租賃單明細 </summary>
    public long ParentOrderDetailId { get; set; } = -1;
    /// <summary> 產品id </summary>
    public long ProductId { get; set; }
    /// <summary> 產品名稱 </summary>
    public string ProductName { get; set; }
    /// <summary> 商編 </summary>
    public string ProductCode { get; set; }
    /// <summary> 封面圖 </summary>
    public string CoverImage { get; set; }
    /// <summary> 運送方式 </summary>
    public long FreightTypeId { get; set; }
    /// <summary> 租用期間類型。0月租。1週租。2日租 </summary>
    public int EN_PeriodType { get; set; }
    /// <summary> 單價 </summary>
    public int UnitPrice { get; set; } = 0;
    /// <summary> 數量 </summary>
    public int Qty { get; set; }
    /// <summary> 起租日期 </summary>
    public DateTime? StartDate { get; set; } = null;
    /// <summary> 結束日期 </summary>
    public DateTime? EndDate { get; set; } = null;
    /// <summary> 是否有加購氣墊床 </summary>
    public bool IsAddedAirMattress { get; set; } = false;
    /// <summary> 培林座寬度屬性 </summary>
    public long? SeatWidthAttrId { get; set; } = -1;
    /// <summary> 耗材費 </summary>
    public int ConsumableFee { get; set; } = 0;
    /// <summary> 押金 </summary>
    public int Deposit { get; set; } = 0;
    /// <summary> 押金退金 </summary>
    public int DepositRefund { get; set; } = 0;
    /// <summary> 產品成本 </summary>
    public int Cost { get; set; } = 0;
    /// <summary> 配送物流費 </summary>
    public decimal DeliveryFreightage { get; set; } = 0;
    /// <summary> 回收物流費 </summary>
    public decimal TakebackFreightage { get; set; } = 0;
    /// <summary> 配送樓層費 </summary>
    public decimal DeliveryFloorFee { get; set; } = 0;
    /// <summary> 回收樓層費 </summary>
    public decimal TakebackFloorFee { get; set; } = 0;
    /// <summary> 發貨點型式。1供應商。2門市。3租轉購。4二手轉新 </summary>
    public int EN_ShipPlace { get; set; }
    /// <summary> 租賃類型。0租借。1購買。2搭配 </summary>
    public int EN_BuyType { get; set; }
    /// <summary> 1租賃中。2已歸還。3終止 </summary>
    public int EN_Status { get; set; }
    /// <summary> 續訂狀態。0未續，1已續 </summary>
    public int EN_RenewStatus { get; set; }
    /// <summary> 審核。0待審核。1審核通過 </summary>
    public int EN_Verified { get; set; }
    /// <summary> 每月審核年月 </summary>
    public DateTime? VerifiedMonth { get; set; } = null;

    /// <summary> 物流費的審核。0待審核。1審核通過 </summary>
    public int EN_FreightVerified { get; set; }
    /// <summary> 物流費的每月審核年月 </summary>
    public DateTime? FreightVerifiedMonth { get; set; } = null;

    /// <summary> 耗材費的審核。0待審核。1審核通過 </summary>
    public int EN_ConsumableFeeVerified { get; set; }
    /// <summary> 耗材費的每月審核年月 </summary>
    public DateTime? ConsumableFeeVerifiedMonth { get; set; } = null;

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
