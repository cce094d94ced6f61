namespace ZendeVio.Core.Entities;
/// <summary>
/// Holds one transfer line: its TransferId, the order detail and product it refers to, a quantity,
/// and parent product and parent order detail ids.
/// </summary>
public class TransferDetail : IBaseEntity
{
    public long Id { get; set; }

    public long TransferId { get; set; }
    public long OrderDetailId { get; set; }
    public long ParentProductId { get; set; }
    /// <summary>
    /// ParentOrderDetailId starts at -1 on a new instance, while every other id here starts at 0.
    /// </summary>
    public long ParentOrderDetailId { get; set; } = -1;
    public long ProductId { get; set; }
    public int Qty { get; set; }

    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
