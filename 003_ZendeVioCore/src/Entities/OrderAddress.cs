using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeVio.Core.Entities;

/// <summary>
/// 客戶送貨、取貨資料表
/// </summary>
public class OrderAddress : IBaseEntity
{
    /// <summary>
    /// EN_Type 0 is the delivery address, 1 the pickup address, 2 an address-list entry. StoreId,
    /// EN_Elevator and Floor all start at -1, outside the elevator values 1 and 2. A check for "not
    /// set" must compare with -1, not 0.
    /// </summary>
    [Key]
    public long Id { get; set; }
    /// <summary> z租賃訂單 </summary>
    public long OrderId { get; set; }
    /// <summary> 是否為預設地址。0送貨地址。1取貨地址。2地址清單 </summary>
    public int EN_Type { get; set; }
    /// <summary> 產品取貨門市id </summary>
    public long StoreId { get; set; } = -1;
    /// <summary> 收件人 </summary>
    public string Receiver { get; set; }
    /// <summary> 行動電話 </summary>
    public string Mobile { get; set; }
    /// <summary> 聯絡電話 </summary>
    public string Phone { get; set; }
    /// <summary> 郵遞區號 </summary>
    public string ZipCode { get; set; }
    /// <summary> 縣市 </summary>
    public string County { get; set; }
    /// <summary> 區域 </summary>
    public string City { get; set; }
    /// <summary> 地址 </summary>
    public string Address { get; set; }
    /// <summary> 物運地區id </summary>
    public long? FreightAreaId { get; set; }
    /// <summary> 有無電梯。1有。2無 </summary>
    public int EN_Elevator { get; set; } = -1;
    /// <summary> 樓層數 </summary>
    public int Floor { get; set; } = -1;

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
