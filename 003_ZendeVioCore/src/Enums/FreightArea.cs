/*
 * Status enum gives a freight area two states: 下架 = 0 and 上架 = 1.
 */
namespace ZendeVio.Core.Enums
{
    public class FreightArea
    {
        /// <summary>
        /// 區類型.
        /// </summary>
        public enum Status
        {
            下架 = 0,
            上架 = 1
        }
    }
}
