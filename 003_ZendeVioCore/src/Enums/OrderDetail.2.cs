/*
 * Defines the codes for order lines: how an item is bought, its renewal choice, its status, weekly
 * or monthly period and where it ships from; Display names give labels for buy types.
 */
using System.ComponentModel.DataAnnotations;

namespace ZendeVio.Core.Enums;

public class OrderDetail
{
    public enum BuyType
    {
        [Display(Name = "租借")] 租借_主產品 = 100,
        [Display(Name = "耗材")] 贈送_耗材 = 200,
        [Display(Name = "加租(配件&耗材)")] 加租_配件耗材 = 300,
        [Display(Name = "租借(組合品)")] 租借_組合品 = 400,
        [Display(Name = "加購")] 加購 = 500,
    }

    public enum RenewStatus
    {
        未確認 = 0,
        續租 = 100,
        歸還 = 200
    }

    public enum Status
    {
        待確認 = 100,
        已確認 = 200,
        待出貨 = 300,
        出貨準備中 = 400,
        訂單中止 = 500,
        已出貨 = 600,
        使用中 = 700,
        轉續租 = 800,
        轉退租 = 900,
        /// <summary>
        /// Closed takes 9999, so it sorts after every other status.
        /// </summary>
        已結案 = 9999
    }

    public enum PeriodType
    {
        週租 = 100,
        月租 = 200
    }

    public enum ShipPlace
    {
        renrabex = 100,
        門市 = 200
    }
}
