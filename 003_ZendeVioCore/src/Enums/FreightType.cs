/*
 * Status enum gives a freight type two states: 下架 = 0 and 上架 = 1.
 */
namespace ZendeVio.Core.Enums
{
    public class FreightType
    {
        /// <summary>
        /// 類型狀態.
        /// </summary>
        public enum Status
        {
            下架 = 0,
            上架 = 1
        }
    }
}
