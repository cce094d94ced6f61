/*
 * Holds one address attached to an OEM order through OrderId, with an int EN_Type code for the
 * address kind, receiver, phone numbers, postal fields and a memo.
 */
namespace ZendeVio.Core.Entities;

public class OemOrderAddress : IBaseEntity
{
    public long Id { get; set; }

    public long OrderId { get; set; }

    /// <summary>
    /// EN_Type：類型
    /// </summary>
    public int EN_Type { get; set; }

    public string Receiver { get; set; }

    public string Mobile { get; set; }

    public string Phone { get; set; }

    public string ZipCode { get; set; }

    public string County { get; set; }

    public string City { get; set; }

    public string Address { get; set; }

    /// <summary>
    /// Nullable, so an address can exist without a freight area.
    /// </summary>
    public long? FreightAreaId { get; set; }

    public string Memo { get; set; }

    public long CreatorId { get; set; }

    public DateTime CreateDatetime { get; set; }

    public long? ModifierId { get; set; }

    public DateTime? ModifyDatetime { get; set; }

    public DateTime? DeleteDatetime { get; set; }
}
