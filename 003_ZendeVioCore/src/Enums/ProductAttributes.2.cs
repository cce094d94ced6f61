/*
 * Attribute kinds: seat width (100) and OEM size (200).
 */
namespace ZendeVio.Core.Enums;

public class ProductAttributes
{
    public enum Type
    {
        座寬 = 100,
        代工_尺寸 = 200,
    }
}
