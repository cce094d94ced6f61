/*
 * Contract for rows with a long key and audit fields; the modifier id and the modify and delete
 * times are nullable.
 */
using System;


namespace ZendeVio.Core.Entities
{
    public interface IBaseEntity
    {
        long Id { get; set; }
        long CreatorId { get; set; }
        DateTime CreateDatetime { get; set; }
        long? ModifierId { get; set; }
        DateTime? ModifyDatetime { get; set; }
        DateTime? DeleteDatetime { get; set; }

    } // end interface
}
