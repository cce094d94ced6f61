/*
 * Publication Status for news entries, with 下架 as 0 and 上架 as 1.
 */
namespace ZendeVio.Core.Enums
{
    public class News
    {
        public enum Status
        {
            下架 = 0,
            上架 = 1,
        }
    }
}
