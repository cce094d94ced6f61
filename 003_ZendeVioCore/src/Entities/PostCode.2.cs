/*
 * Holds one pair of zip code and place name, with Sort giving display order. Zip and Name are
 * non-nullable but hold null until assigned, and nothing here checks the format of Zip.
 */
using System;

namespace ZendeVio.Core.Entities;

public class PostCode : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }
    /// <summary>
    /// 台灣郵局提供的資料波動會更改順序
    /// </summary>
    public int Sort { get; set; }
    /// <summary>
    /// 郵遞區號
    /// </summary>
    public string Zip { get; set; } = null!;
    /// <summary>
    /// 地點名稱
    /// </summary>
    public string Name { get; set; } = null!;
    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
