namespace ZendeVio.Core.Entities;

/// <summary>
/// Storefront account: a customer (直客) or the staff of a store (通路, StoreId set); the password is kept as a salt and hash pair.
/// </summary>
public class User : IBaseEntity
{
    public long Id { get; set; }

    public long StoreId { get; set; }

    public string Username { get; set; }

    public string Name { get; set; }

    public string Phone { get; set; }

    public string Mobile { get; set; }

    public string Email { get; set; }

    public string County { get; set; }

    public string City { get; set; }

    public string ZipCode { get; set; }

    public string Address { get; set; }

    public string Memo { get; set; }

    public string MobileBarcode { get; set; }

    public short Type { get; set; }

    public short Status { get; set; }

    public string Salt { get; set; }

    public string Hash { get; set; }

    public string Captcha { get; set; }

    public DateTime? CaptchaExpireTime { get; set; }

    public DateTime? LastLoginDate { get; set; }

    public long LoginCount { get; set; }

    public long CreatorId { get; set; }

    public DateTime CreateDatetime { get; set; }

    public long? ModifierId { get; set; }

    public DateTime? ModifyDatetime { get; set; }

    public DateTime? DeleteDatetime { get; set; }
}
