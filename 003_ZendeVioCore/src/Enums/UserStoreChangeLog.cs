/*
 * How a user's store changed: set in the back office or by QR code scan.
 */
namespace ZendeVio.Core.Enums;

/// <summary>
/// 更換門市用戶之類別
/// </summary>
public class UserStoreChangeLog
{
    public enum Type
    {
        後台變更 = 100,
        QRCode掃描 = 200,
    }
}
