/*
 * Codes for recovery jobs: type, status, and yes/no flags for carrying a bed and starting
 * cleaning.
 */
namespace ZendeVio.Core.Enums;

public class Recycle
{
    public enum Type
    {
        租賃 = 100,
        代工 = 200,
    }

    public enum Status
    {
        待回收 = 100,
        申請中止回收 = 200,
        已回收 = 300,
        確認中止回收 = 400,
    }
    
    public enum CarryBed
    {
        否 = 0,
        是 = 1,
    }
    
    public enum BeginClean
    {
        否 = 0,
        是 = 1,
    }

    public enum Refunded
    {
        /// <summary>
        /// No explicit values, so not refunded is 0 and refunded is 1.
        /// </summary>
        未退款,
        已退款
    }
}
