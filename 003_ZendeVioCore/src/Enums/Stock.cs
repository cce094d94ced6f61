/*
 * Codes for rental stock units: status with Display labels, repair grade, the state a maintenance
 * QC list moves a unit to, and rental versus OEM type.
 */
using System.ComponentModel.DataAnnotations;

namespace ZendeVio.Core.Enums;

public class Stock
{
    public enum Status
    {
        /// <summary>
        /// Declared out of numeric order with 5150 and 5100 first; code that relies on numeric
        /// order sees them after 5000, not first.
        /// </summary>
        [Display(Name = "租轉售")]
        租轉售 = 5150,
        
        [Display(Name = "租轉售待確認")]
        租轉售待確認 = 5100,
        
        [Display(Name = "可租用（佳醫在庫）")]
        可租用 = 100,
    
        [Display(Name = "已被預約")]
        已被預約 = 200,
        
        [Display(Name = "已出貨到門市")]
        已出貨到門市 = 300,

        /// <summary>
        /// 301 sits just after 300, so in transit falls between shipped to store and renting in
        /// numeric order.
        /// </summary>
        [Display(Name = "出貨在途中")]
        出貨在途中 = 301,
        
        [Display(Name = "出租中")]
        出租中 = 400,
        
        [Display(Name = "已退租到門市")]
        已退租到門市 = 500,

        [Display(Name = "回收到佳醫／等待清潔")]
        已回收 = 600,

        [Display(Name = "佳醫清潔中")]
        清潔中 = 700,

        [Display(Name = "維修待確認")]
        維修待確認 = 750,
        
        [Display(Name = "佳醫維修中")]
        維修中 = 800,

        [Display(Name = "門市展示中")]
        展示中 = 900,
        
        [Display(Name = "整新品出售")]
        整新品出售 = 1000,
        
        [Display(Name = "零配件出售")]
        零配件出售 = 5000,
        
        [Display(Name = "轉回代工倉庫")]
        轉回代工倉庫 = 8000,
        
        [Display(Name = "報廢待確認")]
        報廢待確認 = 9900,
        
        [Display(Name = "報廢")]
        報廢 = 9999
    }
    
    public enum RepairingStatus
    {
        /// <summary>
        /// Grades run 100 to 300, with scrap set apart at 9999 as in Status.
        /// </summary>
        良品 = 100,
        一級 = 200,
        次級 = 300,
        報廢 = 9999,
    }

    public enum MaintainQcListType
    {
        轉_清潔中 = 100, //盤點不良品：點設定完成狀態後轉此狀態
        轉_維修待確認 = 200, //按「新增維修單」轉此狀態
        轉_維修中 = 300, //待確認維修單：按「開始維修」轉此狀態
        維修中_填寫維修記錄 = 400, //維修中：按「填寫維修記錄」轉此狀態
        轉_可租用 = 500,
        轉_報廢待確認 = 600, //待確認維修單按「填寫報廢記錄」轉此狀態
        轉_報廢 = 700 //報廢待確認：按「設定報廢」轉此狀態，該品項將數量-1
    }

    public enum Type
    {
        租賃 = 100,
        代工 = 200
    }
}
