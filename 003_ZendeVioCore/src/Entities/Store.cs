/*
 * A plain data record for one store that belongs to a market, with contact, address, tax,
 * warehouse and audit fields. It implements IBaseEntity and has no behaviour of its own.
 */
namespace ZendeVio.Core.Entities;

/// <summary>
/// Store (門市) of a market; users of type 通路 belong to one.
/// </summary>
public class Store : IBaseEntity
{
    public long Id { get; set; }

    /// <summary>
    /// The order code matches store users to orders by comparing their StoreId with
    /// OrderMain.OwnerStoreId.
    /// </summary>
    public long MarketId { get; set; }

    public string Name { get; set; }

    public string ShortName { get; set; }

    public short Status { get; set; }

    public string Phone { get; set; }

    public string ZipCode { get; set; }

    public string County { get; set; }

    public string City { get; set; }

    public string Address { get; set; }

    public string Title { get; set; }

    public string TaxNo { get; set; }

    public string DocType { get; set; }

    public string AddressNo { get; set; }

    public string Warehouse { get; set; }

    public string ReferrerCode { get; set; }

    public short? Is_CodConsumableFee { get; set; }

    public short? Is_CodFreight { get; set; }

    /// <summary>
    /// CreatorId and CreateDatetime are always set. The modifier and delete fields are nullable and
    /// stay empty until an update or a soft delete fills them.
    /// </summary>
    public long CreatorId { get; set; }

    public DateTime CreateDatetime { get; set; }

    public long? ModifierId { get; set; }

    public DateTime? ModifyDatetime { get; set; }

    public DateTime? DeleteDatetime { get; set; }
}
