/*
 * Holds one shipping or pickup address for a sale order, keyed by OrderId. It has the same contact
 * and location fields as OrderAddress, but no StoreId or FreightAreaId.
 */
using System;

namespace ZendeVio.Core.Entities;

public class SaleOrderAddress : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }

    public long OrderId { get; set; }
    /// <summary>
    /// 類型介於1-2之間<br/>
    /// 1:出貨(配送)<br/>
    /// 2:回收(提取)<br/>
    /// </summary>
    public int EN_Type { get; set; }

    /// <summary>
    /// These strings use null! to pass nullable checks and stay null until assigned. Phone and Memo
    /// are the optional ones.
    /// </summary>
    public string Receiver { get; set; } = null!;

    public string Mobile { get; set; } = null!;

    public string? Phone { get; set; }

    public string ZipCode { get; set; } = null!;

    public string County { get; set; } = null!;
    public string City { get; set; } = null!;
    public string Address { get; set; } = null!;
    public string? Memo { get; set; }
    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
