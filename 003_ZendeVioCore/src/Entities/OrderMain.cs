using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Rental order header. Per its comment, OriginalId on the original order equals its own Id and on
/// each amended copy equals the original's Id, so an original and its copies share one OriginalId.
/// -1 is the value before that is set.
/// </summary>
public class OrderMain : IBaseEntity
{
    /// <summary>
    /// TenantRelation is a string though its values are listed as numbers 0 to 10. EN_ShipPlace
    /// values map to partner market ids. IsChargeDeliveryFreight and IsChargeTakebackFreight start
    /// true, and OwnerStoreId starts at -1 rather than 0.
    /// </summary>
    [Key]
    public long Id { get; set; }
    ///<summary> 異動修改副本主單id 原单同OrderMain.Id，新单同原始OrderMain.Id</summary>
    public long OriginalId { get; set; } = -1;

    /// <summary> z訂單號 </summary>
    public string OrderNum { get; set; }
    /// <summary> 訂單類型。0直客。1經銷商 </summary>
    public int EN_Type { get; set; }
    /// <summary> 譜牒用戶id </summary>
    public long UserId { get; set; }
    /// <summary> 租用者姓名 </summary>
    public string TenantName { get; set; }
    /// <summary> 租用者電話 </summary>
    public string TenantPhone { get; set; }
    /// <summary> 租用者行動電話 </summary>
    public string TenantMobile { get; set; }
    /// <summary> 租用者郵遞區號 </summary>
    public string TenantZipCode { get; set; }
    /// <summary> 租用者縣市 </summary>
    public string TenantCounty { get; set; }
    /// <summary> 租用者區域 </summary>
    public string TenantCity { get; set; }
    /// <summary> 租用者地址 </summary>
    public string TenantAddress { get; set; }
    /// <summary> 租用者email </summary>
    public string Email { get; set; }
    /// <summary> 訂貨者與租用者關係。0本人、1父女、2父子、3母女、4母子、5夫妻、6孫女、7孫子、8朋友、9機構、10醫療院所 </summary>
    public string TenantRelation { get; set; }
    /// <summary> 租賃目的。0適用本人、1適用他人、2庫房租借 </summary>
    public int EN_RentedFor { get; set; }
    /// <summary> 存放他處方案轉運費 </summary>
    public int StoreOtherFee { get; set; }
    /// <summary> 付款方式。0臨櫃刷卡、1ATM轉帳 </summary>
    public int EN_PayMethod { get; set; }
    /// <summary> 領貨方式。0宅配到府、1領貨到店 </summary>
    public int EN_ShippingMethod { get; set; }
    /// <summary> 出貨點。0租賃倉庫、1中區物流倉庫、2主站倉、3專案經理所屬門市。對應OEM市场id </summary>
    public int EN_ShipPlace { get; set; }
    /// <summary> 付款類型。0月租。1週租。2日租 </summary>
    public int EN_BillType { get; set; }

    /// <summary>商品是否歸還才請款，true才須歸還</summary>
    public bool IsChargeDeliveryFreight { get; set; } = true;

    /// <summary>商品是否歸還才請款，true才須歸還</summary>
    public bool IsChargeTakebackFreight { get; set; } = true;

    /// <summary> 發票類型。0二聯式、1三聯式、2捐贈、3雲端 </summary>
    public int EN_InvoiceType { get; set; }
    /// <summary> 手機條碼 </summary>
    public string MobileBarcode { get; set; }
    /// <summary> 統編 </summary>
    public string InvoiceTaxNo { get; set; }
    /// <summary> 發票抬頭 </summary>
    public string InvoiceTitle { get; set; }
    /// <summary> 訂單狀態 </summary>
    public int EN_Status { get; set; }
    /// <summary> 付款狀態。0未付款、1已付款、2作廢 </summary>
    public int EN_PaymentStatus { get; set; }
    /// <summary> 付款時間 </summary>
    public DateTime? PaymentDatetime { get; set; }
    /// <summary> 來源。0市場上架、1股東申請登錄 </summary>
    public int EN_Source { get; set; }
    /// <summary> 配套使用說明 </summary>
    public string Remark { get; set; }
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
    /// <summary>
    /// 訂單所屬門市 
    /// </summary>
    public long OwnerStoreId { get; set; } = -1;

}
