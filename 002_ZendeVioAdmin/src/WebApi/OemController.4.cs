/*
 * Admin Web API endpoints for OEM reports, each behind an AdminAuthorizeFilter permission code and
 * reading a JSON POST body. The maintenance export hands the query to _reportService in three
 * steps, from log items to report rows to an xlsx stream, and returns the stream as a download.
 * The stock event log endpoint joins event logs with stock and product rows and resolves brand,
 * seat width and category names one row at a time. The order address endpoint narrows OEM orders
 * by date kind, market, stock type or category, and keyword, then pages the result. For each order
 * on the page it builds a JObject from the order's first categorised detail. All reads go through
 * the inherited _repository; report logic, address formatting and market lookups go through
 * _reportService.
 */
using ZendeVio.Admin.Enums.RecycleService;
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Models.Oem;
using ZendeVio.Admin.Models.Oem.OrderMain;
using ZendeVio.Admin.Models.Oem.Recycle;
using ZendeVio.Admin.Models.Report.Maintenance;
using ZendeVio.Admin.Services.OemServices;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Entities.Member;
using ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Enums.NewebPay;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Models.Faq;
using ZendeVio.Core.Models.HospitalCase;
using ZendeVio.Core.Models.Member;
using ZendeVio.Core.Models.News;
using ZendeVio.Core.Utilities;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Transactions;
using Microsoft.AspNetCore.Mvc;
using ZendeVio.Admin.Models.Oem.OrderDetail;
using ZendeVio.Admin.Models.Oem.Output;
using ZendeVio.Admin.Models.Export;
using System.IO;
using Microsoft.EntityFrameworkCore;
using System.Net.Http;
using System.Text;
using static ZendeVio.Core.Enums.Global;
using Microsoft.AspNetCore.Hosting;
using System.Linq;
using ZendeVio.Admin.Models;
using ZendeVio.Core.Enums.Exhibition;
using System.Threading.Tasks;
using ZendeVio.Admin.Models.Oem.MarketAndCategory;
using ZendeVio.Admin.Models.Oem.Report;
using ZendeVio.Admin.Models.ReportService;
using ZendeVio.Admin.Models.Oem.Report.SalesList;
using ZendeVio.Core.Enums.EventLog;
using ZendeVio.Admin.Models.Oem.OrderAddress;
using ZendeVio.Admin.Models.Oem.OrderDetailStock;
using ZendeVio.Admin.Models.Oem.Report.StockEvent;
using ZendeVio.Admin.Models.Oem.UpdateBatch;
using ZendeVio.Admin.Models.Oem.OrderDetail.Output;
using Microsoft.AspNetCore.Http;
using System.Web;
using System.Linq.Expressions;
using Newtonsoft.Json.Linq;

namespace ZendeVio.Admin.WebApi
{
	/// <summary>
	/// OEM 訂單相關
	/// </summary>
	public class OemController : BaseApiController
	{
		/// <summary>
		/// Report service shared by the maintenance export and the order address listing; it builds
		/// the maintenance report and workbook, combines market conditions, finds sub-markets and
		/// formats addresses.
		/// </summary>
		private readonly IReportService _reportService;

        [AdminAuthorizeFilter(Code.Oem_Report)]
        [HttpPost]
        public async Task<object> ExportMaintenance([FromBody] Models.Report.Maintenance.Query postBody)
        {
            // Writes a banner to the debug log so each export request can be found in the log.
            Velvevio.Debug.AppendLog("=================================== ReportController.ExportMaintenance ====================================", true);

            // The three calls must run in this order: each step takes the previous step's result,
            // and the log items and the query both go into the report.
            List<MaintenanceLogItem> maintenanceLogs = await _reportService.GetOemMaintenancesLogItems(postBody);
            var reports = _reportService.GetMaintenance(postBody, maintenanceLogs);
            var excel = _reportService.ExportMaintenance(reports, postBody.StartDate, postBody.EndDate);

            // Only the Chinese prefix is URL-encoded with UTF-8 so it survives the
            // Content-Disposition header. The 14-digit local timestamp and the .xlsx suffix are
            // plain ASCII.
            var filename = HttpUtility.UrlEncode("輔具清消維修統計", System.Text.Encoding.UTF8) + $"{DateTime.Now.ToString("yyyyMMddHHmmss")}.xlsx";

            // Returns the workbook bytes with the OOXML spreadsheet MIME type, so the browser
            // saves the file instead of reading JSON.
            return File(excel.ToArray(), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", filename);
        }

        #region 輔具庫存異動記錄
        /// <summary>
        /// Lists stock event logs with product, brand and category details, one output item per
        /// joined log row.
        /// </summary>
        [AdminAuthorizeFilter(Code.Oem_StockEventLog)]
        [HttpPost]
        public async Task<object> GetStockEventLogs([FromBody] Models.Oem.Report.StockEvent.Query postBody)
        {
            // The pager is sent back as received. This method applies no Skip or Take, so every
            // joined row is loaded and returned.
            var pager = postBody.Pager;
            var qBrand = _repository.GetQuery<OemBrand>().AsQueryable();
            var qCategory = _repository.GetQuery<OemCategory>().AsQueryable();
            // Inner joins: a log with no matching OemStock row, or a stock with no product, is
            // dropped. The log's EN_DateType column is the value matched to the stock Id.
            var q = from log in _repository.GetQuery<OemStockEventLog>().AsQueryable()
                    join stock in _repository.GetQuery<OemStock>() on log.EN_DateType equals stock.Id
                    join product in _repository.GetQuery<OemProductMain>().AsQueryable() on stock.ProductId equals product.Id
                    select new { eventLog = log, stock, product };

            var list = new List<GetLogItem>();
            // The count runs the same joined query, so size equals the number of items in list.
            var size = q.Count();
            foreach (var entity in q.ToList())
            {
                // Remark, OrderNo and PropertyNos come from the log's RemarkObj, while the box
                // property number comes from the joined stock row.
                var newObj = new GetLogItem()
                {
                    EN_Type = entity.eventLog.EN_Type,
                    Remark = entity.eventLog.RemarkObj.Remark,
                    EN_HandleUser = entity.eventLog.EN_HandleUser,
                    CreateTime = entity.eventLog.CreateTime,
                    OrderNo = entity.eventLog.RemarkObj.OrderNo,
                    BoxPropertyNo = entity.stock.PropertyNo,
                    PropertyNos = entity.eventLog.RemarkObj.PropertyNos
                };
                // RecycleId is converted to Int64 only when present and otherwise keeps its
                // default.
                if (entity.eventLog.RemarkObj.RecycleId != null)
                {
                    newObj.RecycleId = Convert.ToInt64(entity.eventLog.RemarkObj.RecycleId);
                }
                if (entity.stock.SeatWidthAttrId != null)
                {
                    // Seat width is a ProductAttributes row of EN_Type 200 whose Name holds the
                    // number. Convert.ToInt32 throws FormatException if that Name is not numeric,
                    // and a missing attribute leaves SeatWidth null.
                    var attr = _repository.GetQuery<ProductAttributes>().FirstOrDefault(o => o.EN_Type == 200 && o.Id == entity.stock.SeatWidthAttrId);
                    newObj.SeatWidth = attr == null ? null : Convert.ToInt32(attr.Name);
                }
                // One brand query runs for each log row.
                newObj.BrandName = qBrand.FirstOrDefault(o => o.Id == entity.product.BrandId).Name;
                // Selects the product's own category plus its parent, meaning any category whose
                // Id is the ParentId of the product's category. Example: product category 12 with
                // ParentId 3 gives {3, 12}.
                var categories = qCategory.Where(o=>o.Id == entity.product.CategoryId || qCategory.Any(c => c.Id == entity.product.CategoryId && c.ParentId == o.Id));
                // The row with no parent (3 in the example) is the stock type and the row with a
                // parent (12) is the category. If the product sits at a top-level category,
                // CategoryName stays null.
                newObj.StockTypeName = categories.FirstOrDefault(o => o.ParentId == null)?.Name;
                newObj.CategoryName = categories.FirstOrDefault(o => o.ParentId != null)?.Name;
                newObj.ProductName = entity.product.Name;
                newObj.Model = entity.stock.Model;
                list.Add(newObj);
            }     
            return new { size, pager, list};
        }
        #endregion

        #region 取得訂單寄送明細

        /// <summary>
        /// Lists shipping details for placed orders that have a RepoName, paged and newest first.
        /// </summary>
        [AdminAuthorizeFilter(Code.Oem_OrderAddress)]
        [HttpPost]
        public async Task<object> GetOrderAddress([FromBody] Models.Oem.OrderAddress.Query postBody)
        {
            var pager = postBody.Pager;
            // Base set: only orders in the Order state whose RepoName is not blank. Every filter
            // below is ANDed onto this.
            var q = _repository.GetQuery<OemOrderMain>().AsQueryable()
                                                        .Where(o => o.State == (byte)OrderMainState.Order )
                                                        .Where(o => !string.IsNullOrWhiteSpace(o.RepoName));
            var specs = _repository.GetQuery<OemOrderDetailSpec>().AsQueryable();
            var stock = _repository.GetQuery<OemOrderDetailStock>().AsQueryable();
            var list = new List<JObject>();

            // Reused scratch list of order ids matched in memory. Each filter that fills it
            // applies it to q at once, before the next filter refills it.
            var matchedQ = new List<long>();
            // Both date bounds are exclusive. Any DateRange other than 1 to 4 adds no date filter.
            switch (postBody.DateRange)
            {
                case 1: //訂單成立日
                    q = q.Where(o => o.CreateTime > postBody.StartDate && o.CreateTime < postBody.EndDate);
                    break;
                case 2: // 出貨日
                    // Shipping and repos dates live in separate tables, so matching order ids are
                    // first loaded into memory and then used as an IN filter.
                    matchedQ = _repository.GetQuery<ShippingDate>().AsQueryable().Where(o => o.ShippingDate1 > postBody.StartDate && o.ShippingDate1 < postBody.EndDate).Select(o => o.OrderId).ToList();
                    q = q.Where(o => matchedQ.Contains(o.Id));
                    break;
                case 3: //取貨日
                    q = q.Where(o => o.EstimatedTakeTime > postBody.StartDate && o.EstimatedTakeTime < postBody.EndDate);
                    break;
                case 4: //領用日
                    matchedQ = _repository.GetQuery<Repos>().AsQueryable().Where(o => o.ReposDate > postBody.StartDate && o.ReposDate < postBody.EndDate).Select(o => o.OrderId).ToList();
                    q = q.Where(o => matchedQ.Contains(o.Id));
                    break;
            }

            // MarketId is a comma-separated list of ids. Only top-level market categories of
            // EN_Type 1 whose Id appears in the list are used.
            if (!string.IsNullOrWhiteSpace(postBody.MarketId))
            {
                var qMarket = _repository.GetQuery<OemMarketCategory>().AsQueryable()
                                         .Where(o => o.EN_Type == 1)
                                         .Where(o => o.ParentId == null)
                                         .Where(o => postBody.MarketId.Split(',').Contains(o.Id.ToString()));
                // Both accumulators start as plain objects. Each becomes a filter only after OrVal
                // turns it into an expression, so a group with no markets adds no condition.
                var marketOrVal1 = new object();
                var marketOrVal2 = new object();
                foreach (var item in qMarket)
                {
                    // 通路
                    var marketOrIds = _repository.GetQuery<OemOrderMarketCategoryUser>().AsQueryable()
                                                 .Where(o => o.MarketId == item.Id)
                                                 .Select(o => o.OrderMainId)
                                                 .ToList();
                    // 廠商
                    var marketOrCategories = _repository.GetQuery<OemMarketCategory>().AsQueryable()
                                                        .Where(o => o.ParentId == item.Id)
                                                        .Select(o=>o.Id)
                                                        .ToList();
                    // Orders with a detail in one of the market's child categories, the vendors
                    // under the market.
                    var marketOrDetails = _repository.GetQuery<OemOrderDetail>().AsQueryable()
                                                     .Where(o => marketOrCategories.Contains(o.CategoryId))
                                                     .Select(o=>o.OrderMainId)
                                                     .ToList();

                    // 物流
                    var marketOrLogisticsOid = _repository.GetQuery<ProductAttributes>().AsQueryable()
                                                    .Where(o => o.EN_Type == 100)
                                                    .Where(o => item.EN_Name.Contains(o.Name))
                                                    .Select(o=>o.Id).FirstOrDefault();
                    // FirstOrDefault returns 0 when no type-100 attribute name occurs in the
                    // market name, and 0 skips the freight lookup.
                    var marketOrLogisticsIds = new List<long>();
                    if(marketOrLogisticsOid != 0)
                    {
                        marketOrLogisticsIds = _repository.GetQuery<OemOrderDetail>().AsQueryable()
                                                     .Where(o => o.FreightTypeId == marketOrLogisticsOid)
                                                     .Select(o => o.OrderMainId)
                                                     .ToList();
                    }
                    // Union removes duplicates, so an order matched by several of the three
                    // sources is counted once.
                    var marketOrResult = marketOrIds.Union(marketOrDetails).Union(marketOrLogisticsIds);
                    // The two disability-service markets accumulate into the first group and all
                    // other markets into the second.
                    if(item.EN_Name == "身障服務處資洽" || item.EN_Name == "身障福利")
                    {
                        marketOrVal1 = _reportService.OrVal(marketOrResult, marketOrVal1);
                    }
                    else
                    {
                        marketOrVal2 = _reportService.OrVal(marketOrResult, marketOrVal2);
                    }
                }
                // Each group that was built is applied as its own Where, so an order must match
                // both groups when both exist.
                if(marketOrVal1 is Expression<Func<OemOrderMain, bool>> marketOrExpr1)
                {
                    q = q.Where(marketOrExpr1);
                }
                if (marketOrVal2 is Expression<Func<OemOrderMain, bool>> marketOrExpr2)
                {
                    q = q.Where(marketOrExpr2);
                }
            }

            // A stock type must be given for the category filter to run, and a CategoryId, when
            // present, takes precedence over the StockTypeId.
            if (!string.IsNullOrWhiteSpace(postBody.StockTypeId))
            {
                // 輔具類型
                if (!string.IsNullOrWhiteSpace(postBody.CategoryId))
                {
                    // 輔具商品類別
                    matchedQ = _repository.GetQuery<OemOrderDetail>().AsQueryable().Where(o => o.CategoryId == Convert.ToInt64(postBody.CategoryId)).Select(o => o.OrderMainId).ToList();
                }
                else
                {
                    // 輔具類型
                    matchedQ = _repository.GetQuery<OemOrderDetail>().AsQueryable().Where(o => o.Category.ParentId == Convert.ToInt64(postBody.StockTypeId)).Select(o => o.OrderMainId).ToList();
                }
                // Like the other id filters, this stacks with the date and market filters instead
                // of replacing them.
                q = q.Where(o => matchedQ.Contains(o.Id));
            }

            if (!string.IsNullOrWhiteSpace(postBody.Keyword))
            {
                // Keyword is trimmed and matched as a substring against order fields (number,
                // email, accounting title, recipient, member, phones) and detail names. The two id
                // sets are merged.
                var keyword = postBody.Keyword.Trim();
                var qOrder = _repository.GetQuery<OemOrderMain>().AsQueryable().Where(o => o.OrderNo.Contains(keyword)|| o.Email.Contains(keyword) || o.SysAccounting.Title.Contains(keyword) || o.Recipient.Name.Contains(keyword) || o.Member.Name.Contains(keyword)||o.Recipient.Phone.Contains(keyword) || o.Recipient.Mobile.Contains(keyword)).Select(o=>o.Id).ToList();
                matchedQ = _repository.GetQuery<OemOrderDetail>().AsQueryable().Where(o => o.Name.Contains(keyword)|| o.Product.Name.Contains(keyword)).Where(o=>o.OrderMainId!=null).Select(o => o.OrderMainId??0).Distinct().ToList();
                var matchOrders = qOrder.Union(matchedQ);
                q = q.Where(o => matchOrders.Contains(o.Id));
            }

            // size counts all filtered orders before paging. It can exceed the number of rows
            // returned, because orders without a categorised detail are skipped below.
            var size = q.Count();
            // Highest Id first, then the pager's Skip and Take.
            var oemOrderData = await q.OrderByDescending(o => o.Id).Skip(pager.Skip).Take(pager.Take).ToListAsync();

            foreach (var entity in oemOrderData)
            {
                // Only the order's first detail whose category has a parent category is used. The
                // stock type, category, brand, spec ids and property numbers shown all come from
                // that one detail.
                var matchDetail = (from detail in _repository.GetQuery<OemOrderDetail>().AsQueryable().Where(o=>o.OrderMainId == entity.Id)
                                  join category in _repository.GetQuery<OemMarketCategory>().AsQueryable() on detail.CategoryId equals category.Id
                                  join parent in _repository.GetQuery<OemMarketCategory>().AsQueryable() on category.ParentId equals parent.Id
                                  select new IncludeDataItem()
                                  {
                                      StockTypeId = parent.Id,
                                      StockType = parent.EN_Name,
                                      CategoryId = category.Id,
                                      BrandId = detail.BrandId,
                                      Category = category.EN_Name,
                                      DetailId = detail.Id,
                                      MarketId = parent.MarketId,
                                      Quantity = detail.Qty,
                                      SpecIds = specs.Where(o=>o.OrderDetailId == detail.Id).Select(o=>o.Id).ToList(),
                                      StockNos =stock.Where(o=>o.OrderDetailId == detail.Id).Select(o=>o.OemStock.PropertyNo).ToList()
                                  }).FirstOrDefault();
                // Orders whose details have no two-level category produce no row.
                if (matchDetail == null)
                {
                    continue;
                }
                // The detail's parent MarketId is expanded into sub-market ids. When it is null,
                // the lookup falls back to the stock type's MarketId, and to 0 when none is found.
                List<long> marketIds = new List<long>();
                if (matchDetail.MarketId != null)
                {
                    marketIds = _reportService.GetOrderSubmarket((long)matchDetail.MarketId);
                }
                else
                {
                    marketIds = _reportService.GetOrderSubmarket(_repository.GetQuery<OemMarketCategory>().AsQueryable().Where(o => o.Id == matchDetail.StockTypeId).Select(o=>o.MarketId).FirstOrDefault() ?? 0);
                }
                string marketName = "";
                // The first sub-market linked to this order supplies the display name.
                foreach (var item in marketIds)
                {
                    var m = _repository.GetQuery<OemOrderMarketCategoryUser>().AsQueryable().FirstOrDefault(o => o.OrderMainId == entity.Id && o.MarketId == item);
                    if (m != null)
                    {
                        marketName = m.EN_Name;
                        break;
                    }
                }
                // With no linked sub-market, the name is all of the order's user location names
                // joined with commas, which is empty when the order has none.
                if (string.IsNullOrWhiteSpace(marketName))
                {
                    var mIds = new List<long>();
                    mIds = _repository.GetQuery<OemOrderMarketCategoryUser>().AsQueryable().Where(o => o.OrderMainId == entity.Id).Select(o => (long)o.UserLocationId).ToList();
                    var mLocationName = _repository.GetQuery<Location>().AsQueryable().Where(o => mIds.Contains(o.Id)).Select(o => o.Name).ToList();
                    marketName = String.Join(",", mLocationName);
                }

                // Builds each row as a JObject. TotalCase counts distinct PositionNo values across
                // all the order's details, not just the matched one.
                list.Add(new JObject() {
                    {"id" , entity.Id},
                    {"TotalCase", entity.OrderDetails.Select(o => o.PositionNo).Distinct().Count()},
                    {"OrderNo", entity.OrderNo},
                    {"MarketName", marketName},
                    { "CreateTime", entity.CreateTime},
                    {"ShippingTime", entity.Shippings.FirstOrDefault(o=>o.IsArrival == false && o.Category == ShippingCategory.IssueToFinish && o.Time != null)?.Time},
                    {"TakeTime", "--"},
                    {"ReposTime", entity.ReposDate},
                    {"RepoName", entity.RepoName},
                    {"StockTypeName", matchDetail.StockType},
                    {"CategoryName", matchDetail.Category},
                    {"BrandName", _repository.GetQuery<OemBrand>().FirstOrDefault(o=>matchDetail.BrandId==o.Id)?.Name??@"--"},
                    {"StockNO", String.Join("、", matchDetail.StockNos)},
                    {"Recipient", entity.Recipient.Name},
                    { "RecipientPhone", entity.Recipient.Mobile},
                    { "RecipientAddress", _reportService.GetAddress(null,entity.Recipient.City,entity.Recipient.District, entity.Recipient.Zipcode, entity.Recipient.Address)},
                    { "DeliverName", entity.SysAccounting.Title},
                    {"DeliverPhone" , entity.SysAccounting.Mobile},
                    {"DeliverAddress", _reportService.GetAddress(null,entity.SysAccounting.City,entity.SysAccounting.District, entity.SysAccounting.Zip, entity.SysAccounting.Address)},
                    { "Spec", JArray.FromObject(matchDetail.SpecIds)}
                });
            }
            // Returns the page rows, the total match count and the pager that was sent in.
            return new { list, size, pager };
        }
        #endregion
    }
}
