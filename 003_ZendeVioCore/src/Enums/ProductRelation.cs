/*
 * RelationType codes for linked products; 組合品 sits at 150, between 贈品 and 耗材.
 */
namespace ZendeVio.Core.Enums
{
    /// <summary>
    /// 商品組合類型.
    /// </summary>
    public class ProductRelation
    {
        public enum RelationType
        {
            贈品 = 100,
            組合品 = 150,
            耗材 = 200,
            加購 = 300,
        }
    }
}
