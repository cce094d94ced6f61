namespace ZendeVio.Core.Entities;
/// <summary>
/// Flattens one stock item under recycle QC into a single record. It holds its recycle type,
/// product, property number, seat width, stock status and store, optional order and recycle links,
/// and the order number, source and owner store.
/// </summary>
public class VRecycleQcList : IBaseEntity
{
    public long Id { get; set; }

    public DateTime CreateDatetime { get; set; }
    public long CreatorId { get; set; }
    public DateTime? DeleteDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }

    public long StockId { get; set; }
    public int EN_RecycleType { get; set; }
    public long ProductId { get; set; }
    public string PropertyNo { get; set; }
    public long? SeatWidthAttrId { get; set; }
    public string SeatWidthAttrName { get; set; }
    /// <summary>
    /// EN_StockStatus is short while EN_RecycleType and EN_Source are int.
    /// </summary>
    public short EN_StockStatus { get; set; }
    public long StoreId { get; set; }
    /// <summary>
    /// OrderMainId, OrderDetailId and RecycleMainId are nullable while StoreId and OwnerStoreId are
    /// not, so a row may have no order or recycle link but always has store ids.
    /// </summary>
    public long? OrderMainId { get; set; }
    public long? OrderDetailId { get; set; }
    public long? RecycleMainId { get; set; }
    public string RecycleNum { get; set; }

    public string ProductName { get; set; }
    public string ProductCode { get; set; }
    public string CoverImage { get; set; }
    public int EN_Source { get; set; }
    public string OrderNum { get; set; }
    public long OwnerStoreId { get; set; }
    public string OwnerStoreName { get; set; }
}
