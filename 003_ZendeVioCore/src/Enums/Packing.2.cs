/*
 * Codes for packing jobs: rental, OEM or sale type, shipping status, and a 0/1 flag for carrying a
 * bed.
 */
namespace ZendeVio.Core.Enums;

public class Packing
{
    public enum Type
    {
        租賃 = 100,
        代工 = 200,
        銷售 = 300
    }

    public enum Status
    {
        待出貨 = 100,
        出貨準備中 = 200,
        申請出貨中止 = 300,
        已出貨 = 400,
        確認出貨中止 = 500,
    }

    public enum CarryBed
    {
        否 = 0,
        是 = 1,
    }
}
