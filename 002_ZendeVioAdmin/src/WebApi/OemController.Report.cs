using ZendeVio.Admin.Models.Oem;
using ZendeVio.Admin.Models.Oem.Recycle;
using ZendeVio.Core.Enums;
using ZendeVio.Admin.WebApi;
using ZendeVio.Admin.Models.Report.Product;
using System.Threading.Tasks;
using ZendeVio.Admin.Models.Report.Product.Output;

namespace ZendeVio.Admin.WebApi
{
    /// <summary>
    /// 有關於廠商作業及報表的API。
    /// </summary>
    public partial class OemController : BaseApiController
    {
        #region 輔具清消維修統計
        /// <summary>
        /// 匯出輔具清消維修統計
        /// </summary>
        [Admin.Filters.AdminAuthorizeFilter(Core.Enums.Auth.Code.Oem_Report_maintenance_list)]
        [HttpPost]
        public async Task<dynamic> ExportMaintenance([FromBody] Models.Report.Maintenance.Query postBody)
        {
            Velvevio.Debug.AppendLog("=================================== ReportController.ExportMaintenance ====================================");
            var ltLogItems = await _reportService.GetOemMaintenancesLogItems(postBody);
            // The log items from the async query are passed in, so they must be fetched first.
            var result = _reportService.GetMaintenance(postBody, ltLogItems);
            var memStream = _reportService.ExportMaintenance(result, postBody.StartDate, postBody.EndDate);
            // Only the Chinese title is URL-encoded as UTF-8 so the header survives non-ASCII
            // text; the timestamp suffix is plain digits, e.g. 20240131093005.
            var fileName = System.Web.HttpUtility.UrlEncode("輔具清消維修統計", System.Text.Encoding.UTF8) + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xlsx";
            // ToArray copies the whole stream into a byte array, so the full workbook is held in
            // memory before it is sent.
            return File(memStream.ToArray(), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
        }
        #endregion

        #region 輔具進銷存統計
        /// <summary>
        /// 取得輔具進銷存統計
        /// </summary>
        [Admin.Filters.AdminAuthorizeFilter(Core.Enums.Auth.Code.Oem_Report_stock_event)]
        [HttpPost]
        public async Task<dynamic> GetStockEventLogs([FromBody] Admin.Models.Oem.Report.StockEvent.Query postBody)
        {
            Velvevio.Debug.AppendLog("=================================== ReportController.GetStockEventLogs ====================================");

            var logSum = await _reportService.GetStockEventLogs(postBody);

            return Velvevio.Result.Set(FuncResult.Success, string.Empty, 0, logSum);
        }
        #endregion

        #region 輔具配送明細表
        /// <summary>
        /// 取得輔具配送明細表
        /// </summary>
        [Admin.Filters.AdminAuthorizeFilter(Core.Enums.Auth.Code.Oem_Report_order_address)]
        [HttpPost]
        public async Task<dynamic> GetOrderAddress([FromBody] Admin.Models.Oem.OrderAddress.Query postBody)
        {
            Velvevio.Debug.AppendLog("=================================== OemController.GetOrderAddress ====================================");

            // Starts as an empty query, so when no keyword is given the report service receives an
            // empty id set instead of a keyword-filtered one.
            IQueryable<long> qOrder = Enumerable.Empty<long>().AsQueryable();

            if (!string.IsNullOrWhiteSpace(postBody.Keyword))
            {
                // Market ids only narrow the search together with a keyword; without a keyword
                // this lookup is skipped and the market ids are not passed here.
                qOrder = await _orderAddressService.GetOrderMainIdsAsync(null, null, postBody.MarketIds, postBody.Keyword);
            }

            var result = await _reportService.GetOemOrderAddress(postBody, qOrder);

            return Velvevio.Result.Set(FuncResult.Success, string.Empty, 0, result);
        }
        #endregion
    }
}
