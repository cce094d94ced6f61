/*
 * Exports a maintenance statistics report as an Excel download: the query selects log items, the
 * report service aggregates them, and the aggregate is written to a spreadsheet stream returned as
 * a file.
 */
using static ZendeVio.Admin.Models.Oem;
using static ZendeVio.Admin.Models.Oem.Recycle;
using ZendeVio.Core.Enums;
using ZendeVio.Admin.WebApi;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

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
        [Admin.Filters.AdminAuthorizeFilter(Core.Enums.Auth.Code.代工_輔具清消維修統計)]
        [HttpPost]
        public async Task<dynamic> ExportMaintenance([FromBody] Models.Report.Maintenance.Query postBody)
        {
            Velvevio.Debug.AppendLog("=================================== ReportController.ExportMaintenance ====================================");
            // The log items must be loaded first, because the aggregation step below takes both
            // the query and these items.
            var ltLogItems = await _reportService.GetOemMaintenancesLogItems(postBody);
            var result = _reportService.GetMaintenance(postBody, ltLogItems);
            var memStream = _reportService.ExportMaintenance(result, postBody.StartDate, postBody.EndDate);
            // The name prefix is UTF-8 URL-encoded, and a local timestamp to the second is
            // appended, so exports made within the same second get identical names.
            var fileName = System.Web.HttpUtility.UrlEncode("輔具清消維修統計", System.Text.Encoding.UTF8) + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xlsx";
            return File(memStream.ToArray(), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
        }
        #endregion
    }
}
