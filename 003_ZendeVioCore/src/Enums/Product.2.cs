namespace ZendeVio.Core.Enums;

/// <summary>
/// Product enums; 0 and 1 values act as stored flags.
/// </summary>
public class Product
{
    public enum ProductType
    {
        單品 = 100,
        組合 = 200
    }

    /// <summary>
    /// 只有單品需選擇
    /// </summary>
    public enum RequiredAddition
    {
        非必選 = 0,
        必選 = 1
    }
    
    /// <summary>
    /// Whether a renewal adds a charge for this item.
    /// </summary>
    public enum RenewCharged
    {
        否 = 0,
        是 = 1
    }

    /// <summary>
    /// 選項：上架('1') or 下架('0')
    /// 預設（下拉顯示：上架）
    /// 下架：只保留在後台備查，其他端點都看不到
    /// </summary>
    public enum Status
    {
        下架 = 0,
        上架 = 1,
    }

    /// <summary>
    /// 可回收 = 1、無法回收 = 0
    /// </summary>
    public enum Recovery
    {
        否 = 0,
        是 = 1,
    }
}
