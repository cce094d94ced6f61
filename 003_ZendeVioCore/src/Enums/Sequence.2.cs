/*
 * Kinds of numbered sequences: order, packing, recycle, renewal and transfer.
 */
namespace ZendeVio.Core.Enums;

public class Sequence
{
    public enum Type
    {
        Order = 100,
        Packing = 200,
        Recycle = 300,
        RenewOrder = 400,
        Transfer = 500
    }
}
