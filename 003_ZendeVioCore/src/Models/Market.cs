/*
 * Shape for returning a single Market record: its id, name, phone, and a postal address split into
 * county, city, zip code and street address.
 */
namespace ZendeVio.Core.Models
{
    /// <summary>
    /// 供應商(廣告商)
    /// </summary>
    public class Market
    {
        #region 輸出
        public class Output
        {
            #region 取得單筆
            public class GetOne
            {
                public long Id { get; set; }
                public string Name { get; set; }
                public string Phone { get; set; }
                public string County { get; set; }
                public string City { get; set; }
                public string ZipCode { get; set; }
                public string Address { get; set; }
            }
            #endregion
        }
        #endregion
    }
}
