/*
 * Common audit contract: Id, CreatorId and CreateDatetime are required values, while the modifier
 * and deletion stamps are nullable.
 */
using System;
namespace ZendeVio.Core.Entities
{
    public interface IBaseEntity
    {
        long Id { set; get; }
        long CreatorId { set; get; }
        DateTime CreateDatetime { set; get; }
        long? ModifierId { set; get; }
        DateTime? ModifyDatetime { set; get; }
        DateTime? DeleteDatetime { set; get; }
    }
}
