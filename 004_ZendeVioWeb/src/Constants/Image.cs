/*
 * Holds an app-wide image prefix, which stays null until something assigns it.
 */
namespace ZendeVio.Web.Constants
{
    public static class Image
    {
        public static string ImagePrefix;
    }
}
