/*
 * Holds a mutable static image prefix string, shared process-wide and null until set.
 */
namespace ZendeVio.Admin.Constants
{
    public static class Image
    {
        public static string ImagePrefix;
    }
}
