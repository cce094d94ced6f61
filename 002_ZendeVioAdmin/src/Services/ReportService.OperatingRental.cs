/*
 * Builds the operating revenue report and its Excel export. GetOperatingRental merges three
 * database reads into one list of report rows, keyed by detail and order id: rental lines, then
 * order freight, then other fees. GetOperatingResult adds one summary row per month.
 * GetExportOperatingRental runs the same report and writes the detail list and the monthly summary
 * into a new workbook. The same query filters are applied to each read.
 */
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.Report.Operating;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Report.Operating;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace ZendeVio.Admin.Services
{
    public partial class ReportService : IReportService
    {
        /// <summary>
        /// Runs three passes in a fixed order over one shared list. Rentals must come first,
        /// because the freight pass and the fee pass look up the rows that earlier passes added.
        /// Any exception is logged and then rethrown unchanged.
        /// </summary>
        public async Task<Models.Report.Operating.Result> GetOperatingRental(Models.Report.Operating.Query postBody)
        {
            Velvevio.Debug.AppendLog("=================================== 營業報表 ReportController.GetOperatingRental ====================================", true);

            try
            {
                // Rows built by all three passes accumulate here and are never removed.
                var ltRes = new List<Models.Report.Operating.Resultltem>();

                #region 租賃單
                Velvevio.Debug.AppendLog("---- 租賃費 ----", true);
                //租賃單
                var rentals = await this.GetOperatingRentals(postBody);
                foreach (var d in rentals)
                {
                    var item = new Models.Report.Operating.Resultltem();
                    // Copies the view row's matching properties. Freight is then zeroed, so a
                    // rental row has no freight until the freight pass fills it in.
                    ConvertHelper.Reflection(item, d);

                    item.enResultType = ResultType.訂單;
                    item.TakebackFreightage = 0;
                    item.DeliveryFreightage = 0;

                    ltRes.Add(item);
                }
                #endregion

                #region 訂單運費       
                Velvevio.Debug.AppendLog("---- 訂單運費 ----", true);
                // The same filters are applied, but the date range is checked against
                // FreightVerifiedMonth instead of RevenueDate, so freight can come from orders
                // that have no rental row in the range.
                var orders = await this.GetOperatingRentals(postBody, true);
                foreach (var item in orders)
                {
                    // The search covers every row so far, including freight rows added earlier in
                    // this loop. The first row with the same DetailId wins.
                    var res = ltRes.FirstOrDefault(x => x.DetailId == item.DetailId);

                    if (res != null)
                    {
                        // Both values are assigned, not added. A matched row keeps the
                        // RevenueMonth it already had, so its freight is summed in that month.
                        res.DeliveryFreightage = item.DeliveryFreightage;
                        res.TakebackFreightage = item.TakebackFreightage;
                    }
                    else
                    {
                        var d = new Models.Report.Operating.Resultltem();
                        ConvertHelper.Reflection(d, item);
                        d.enResultType = ResultType.訂單;
                        // If FreightVerifiedMonth is null, RevenueMonth stays null. The row then
                        // appears in the list but in no monthly summary.
                        d.RevenueMonth = item.FreightVerifiedMonth?.ToString("yyyy-MM");
                        d.Cost = 0; //訂單運費不計成本
                        d.UnitPrice = 0; //訂單運費不計單價
                        ltRes.Add(d);
                    }

                    Velvevio.Debug.AppendLog($"{item.OrderNum}: " + (item.DeliveryFreightage + item.TakebackFreightage).ToString(), true);
                }
                #endregion

                #region 其它費用
                Velvevio.Debug.AppendLog("---- 其它費用 ----", true);
                var lt = await GetOtherFees(postBody);
                foreach (var item in lt)
                {
                    // Fees attach to the first row with the same OrderId. That is a single row,
                    // even when the order has several detail rows.
                    var res = ltRes.FirstOrDefault(x => x.OrderId == item.OrderId);

                    if (res != null)
                    {
                        //補收運費
                        if (item.EN_Type == 100)
                        {
                            // Fees accumulate with +=, so several fees of type 100 on one order
                            // add up. A matched fee whose type is neither 100 nor 200 changes
                            // nothing.
                            res.OtherFreightage += item.Fee;

                            Velvevio.Debug.AppendLog($"{res.OrderNum}: " + (res.DeliveryFreightage + res.TakebackFreightage + res.OtherFreightage).ToString(), true);
                        }
                        else if (item.EN_Type == 200)
                        {
                            res.RepaireFee += item.Fee;

                            Velvevio.Debug.AppendLog($"{res.OrderNum}: " + item.Fee.ToString(), true);
                        }
                    }
                    else
                    {
                        // A fee whose order has no row in the list gets a row of its own, dated by
                        // the fee's VerifiedMonth.
                        var d = new Models.Report.Operating.Resultltem();
                        ConvertHelper.Reflection(d, item);
                        d.RevenueMonth = item.VerifiedMonth?.ToString("yyyy-MM");
                        // This replaces any EN_Type copied by reflection with the order's type.
                        // The fee's own EN_Type has already served to pick the fee kind.
                        d.EN_Type = item.EN_OrderType;

                        if (item.EN_Type == 100) //補收運費
                        {
                            d.enResultType = ResultType.其它_運費;
                            d.OtherFreightage = item.Fee;
                            d.ProductCode = "補收運費";

                            Velvevio.Debug.AppendLog($"{d.OrderNum}: " + (d.DeliveryFreightage + d.TakebackFreightage + d.OtherFreightage).ToString(), true);
                        }
                        else if (item.EN_Type == 200) //加收維修費
                        {
                            d.enResultType = ResultType.其它_維修費;
                            d.RepaireFee = item.Fee;
                            d.ProductCode = "加收維修費";

                            Velvevio.Debug.AppendLog($"{d.OrderNum}: " + item.Fee.ToString(), true);
                        }

                        // The row is added whatever its fee type. For types other than 100 and 200
                        // it carries only what reflection copied.
                        ltRes.Add(d);
                    }
                }
                #endregion

                // Summary totals are computed after all merging, so they include the freight and
                // fees attached above.
                return GetOperatingResult(ltRes, postBody);
            }
            catch (Exception ex)
            {
                Velvevio.Debug.AppendLog(ex.ToString(), true);
                throw;
            }
        }

        /// <summary>
        /// 營業報表
        /// </summary>
        /// <param name="postBody"></param>
        /// <param name="isFreightage"></param>
        /// <returns></returns>
        private async Task<List<VOperatingRentalReport>> GetOperatingRentals(Models.Report.Operating.Query postBody, bool isFreightage = false)
        {
            // Each list filter is skipped when the list is null or empty. Market and store are
            // skipped when the id is zero or less. The date bound is exclusive and lies one month
            // past EndMonth. Results are ordered by DetailId.
            var items = this._operatingRentalReportRepo.ReadOnly()
                .Where(r =>
                    (
                        // 訂單運費才判斷「實際訂金收取日」
                        isFreightage ? (r.FreightVerifiedMonth >= postBody.StartMonth && r.FreightVerifiedMonth < postBody.EndMonth.AddMonths(1)) :
                        (r.RevenueDate >= postBody.StartMonth && r.RevenueDate < postBody.EndMonth.AddMonths(1))
                    ) &&
                    (postBody.Sources == null || postBody.Sources.Count == 0 || postBody.Sources.Contains(r.EN_Source)) &&
                    (postBody.PayMethods == null || postBody.PayMethods.Count == 0 || postBody.PayMethods.Contains(r.EN_PayMethod)) &&
                    (postBody.PaymentStatuss == null || postBody.PaymentStatuss.Count == 0 || postBody.PaymentStatuss.Contains(r.EN_PaymentStatus)) &&
                    (postBody.MarketId <= 0 || (postBody.MarketId > 0 && r.OwnerMarketId == postBody.MarketId)) &&
                    (postBody.StoreId <= 0 || (postBody.StoreId > 0 && r.OwnerStoreId == postBody.StoreId))
                )
                .OrderBy(o => o.DetailId);

            // ToQueryString only renders the SQL for the log. The database is queried once, at
            // ToListAsync.
            Velvevio.Debug.AppendLog(items.ToQueryString(), false);
            Velvevio.Debug.AppendLog("\r\n", false);
            var lt = await items.ToListAsync();

            return lt;
        }

        private async Task<List<VOrderOtherReport>> GetOtherFees(Models.Report.Operating.Query postBody, bool skipOrderIdsCheck = false)
        {
            // This flag is evaluated in memory before the query is built. With no filter set, fees
            // are not restricted to orders found in the rental view.
            var hasFilter = (postBody.Sources != null && postBody.Sources.Count > 0) ||
                (postBody.PayMethods != null && postBody.PayMethods.Count > 0) ||
                (postBody.PaymentStatuss != null && postBody.PaymentStatuss.Count > 0) ||
                postBody.MarketId > 0 || postBody.StoreId > 0;
            // This query is never executed by itself. It is composed into the Any subquery below,
            // so the filtering happens in a single SQL statement.
            var rentals = this._operatingRentalReportRepo.ReadOnly()
                .Where(r =>
                    (postBody.Sources == null || postBody.Sources.Count == 0 || postBody.Sources.Contains(r.EN_Source)) &&
                    (postBody.PayMethods == null || postBody.PayMethods.Count == 0 || postBody.PayMethods.Contains(r.EN_PayMethod)) &&
                    (postBody.PaymentStatuss == null || postBody.PaymentStatuss.Count == 0 || postBody.PaymentStatuss.Contains(r.EN_PaymentStatus)) &&
                    (postBody.MarketId <= 0 || (postBody.MarketId > 0 && r.OwnerMarketId == postBody.MarketId)) &&
                    (postBody.StoreId <= 0 || (postBody.StoreId > 0 && r.OwnerStoreId == postBody.StoreId))
                );
            var items = this._orderOtherReportRepo.ReadOnly()
                .Where(r =>
                    (
                        r.VerifiedMonth >= postBody.StartMonth && r.VerifiedMonth < postBody.EndMonth.AddMonths(1)
                    ) &&
                    (skipOrderIdsCheck || !hasFilter || rentals.Any(o => o.OrderId == r.OrderId))
                )
                .OrderBy(o => o.OrderId)
                .ThenBy(o => o.Id);

            Velvevio.Debug.AppendLog(items.ToQueryString(), false);
            Velvevio.Debug.AppendLog("\r\n", false);
            var lt = await items.ToListAsync();

            return lt;
        }

        private Models.Report.Operating.Result GetOperatingResult(List<Models.Report.Operating.Resultltem> ltRes, Models.Report.Operating.Query postBody)
        {
            var ltSummary = new List<Models.Report.Operating.SummaryItem>();
            // The loop runs from 0 to MonthDiff inclusive. A MonthDiff of 2 yields three summary
            // rows, starting at StartMonth.
            for (int i = 0; i <= DateHelper.MonthDiff(postBody.StartMonth, postBody.EndMonth); i++)
            {
                var revenueMonth = postBody.StartMonth.AddMonths(i).ToString("yyyy-MM");
                // Months are matched as "yyyy-MM" strings. Rows whose RevenueMonth is null or
                // outside the range count toward no summary.
                var lt = ltRes.Where(o => o.RevenueMonth == revenueMonth).ToList();
                var item = new Models.Report.Operating.SummaryItem
                {
                    yymm = revenueMonth,
                    TotalRent = lt.Sum(o => o.TotalRent),
                    TotalFreightage = lt.Sum(o => o.TotalFreightage),
                    TotalRepaireFee = lt.Sum(o => o.RepaireFee),
                    TotalPurchase = lt.Sum(o => o.TotalPurchase)
                };
                ltSummary.Add(item);
            }

            return new Models.Report.Operating.Result
            {
                Summary = ltSummary,
                List = ltRes.OrderBy(o => o.RevenueMonth).ThenBy(o => o.OrderNum).ThenBy(o => o.DetailId).ToList()
            };
        }

        public async Task<XSSFWorkbook> GetExportOperatingRental(Models.Report.Operating.Query postBody)
        {
            try
            {
                Velvevio.Debug.AppendLog("=================================== ReportController.ExportOperatingRental ====================================", true);
                XSSFWorkbook xssfworkbook = new XSSFWorkbook();

                // The export reuses the full report, so the workbook matches what
                // GetOperatingRental returns for the same query.
                var d = await this.GetOperatingRental(postBody);

                #region SetOperatingRentalSheet
                // The detail sheet is written before the summary sheet.
                this.SetOperatingRentalSheet(xssfworkbook, postBody, d.List);
                this.SetOperatingSummarySheet(xssfworkbook, postBody, d.Summary);
                #endregion

                return xssfworkbook;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
