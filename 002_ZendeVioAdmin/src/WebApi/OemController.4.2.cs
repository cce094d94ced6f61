/*
 * Builds NPOI Excel sheets for monthly OEM billing and answers admin queries on repair history and
 * maintenance logs. The private Set…Sheet helpers add sheets to a workbook that the caller creates
 * and later writes. The three invoice helpers share one path: an `_oemService` call turns the
 * billing rows into an `InvoiceObj`, its lines are copied into an `InvoiceSheet`, and
 * `_reportHelperService.SetInvoiceSheet` draws it. The repair-history endpoints first replace a
 * `MarketId` of -1 with the current admin's market, then build their query through
 * `_reportService`.
 */
#nullable disable
using Microsoft.AspNetCore.Mvc;
using Velvevio;
using ZendeVio.Admin.Filters;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Interfaces;
using ZendeVio.Admin.Interfaces;
using OemBill = ZendeVio.Admin.Models.Oem.Report.OemBill;
using ZendeVio.Admin.Models.Oem.OemReport;
using ZendeVio.Admin.Models.Oem.Category;
using Auth = ZendeVio.Core.Enums.Auth;
using Microsoft.EntityFrameworkCore;
using ZendeVio.Admin.Models.Report;
using Maintenance = ZendeVio.Admin.Models.Report.Maintenance;
using ZendeVio.Admin.Models.Export;
using NPOI.XSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.Util;
using NPOI.XSSF.Util;
using ZendeVio.Admin.Models.ReportService.RepairHistory;
using ZendeVio.Admin.Models.Oem.Report;
using ZendeVio.Admin.Models.Oem;
using NPOI.HSSF.Record.Chart;
using System.Linq;
using ZendeVio.Admin.Models.ReportService;

namespace ZendeVio.Admin.WebApi
{
    public partial class OemController : BaseApiController
    {
        #region 代工_輔具清消維修記錄
        /// <summary>
        /// Appends one repair-fee statement sheet to the given workbook. The sheet name subtracts
        /// 1911 from the StartDate year and pads the month, so year 2000 month 3 gives "89.03維修費".
        /// The running row index `hi` moves down through the fixed header, the title, the market
        /// header, the column titles, one row per item, the total and the timestamp, in that order.
        /// </summary>
        private async Task SetRepairSheet(XSSFWorkbook xssfworkbook, OemBill.Query postBody, List<OemBill.RepairItem> ltRes, Market market)
        {
            Debug.AppendLog("==== SetRepairSheet ====");
            string sheetName = (postBody.StartDate.Year - 1911).ToString() + "." + postBody.StartDate.Month.ToString("00") + "維修費";
            ISheet sheet = xssfworkbook.CreateSheet(sheetName);
            List<ItemsTitle> cols = new List<ItemsTitle>
                {
                    new ItemsTitle{Name = "維修日",Width = 15},
                    new ItemsTitle{Name = "產編", Width = 20},
                    new ItemsTitle{Name = "維修品項", Width = 30},
                    new ItemsTitle{Name = "產品狀態", Width = 20},
                    new ItemsTitle{Name = "維修金額", Width = 10},
                    new ItemsTitle{Name = "備註", Width = 50}
                };


            int hi = 0, rowCnt;
            XSSFCellStyle style;
            IRow row;
            short bgColor, fontColor;
            BorderStyle border;
            IDataFormat format;

            // NPOI column widths count in 1/256 of a character, so a Width of 15 becomes 3840
            // units.
            for (int i = 0; i < cols.Count; i++)
                sheet.SetColumnWidth(i, 256 * cols[i].Width);

            // 固定列位置
            hi = 0;
            // The fixed header starts at row 0, and the returned value sets where the title goes.
            rowCnt = await _reportHelperService.SetFixHeader(sheet, hi);

            hi = rowCnt;
            // The title goes one row past the value SetFixHeader returned.
            hi++;

            // 宣告標題格式
            style = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, IndexedColors.White.Index, 14, -1, true);
            // 寫入標題
            sheet.CreateRow(hi);
            row = sheet.GetRow(hi);
            // The title is merged across every column, from 0 to cols.Count - 1, so it spans all
            // six columns.
            ExcelUtil.SetCell(sheet, row, style, postBody.StartDate.Month.ToString() + "月份維修費對帳單", 0, true, hi, hi, 0, cols.Count - 1, fontSize: 20);

            // 寫入Market Header
            _reportHelperService.SetMarketHeader(sheet, ref hi, style, market, null, 0, cols.Count - 1);

            hi++;

            // 宣告表身標題格式
            bgColor = IndexedColors.White.Index;
            fontColor = IndexedColors.Grey50Percent.Index;
            border = BorderStyle.Thin;
            // The column-title style gets thin borders on all four sides, grey text and a white
            // fill.
            style = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, fontColor, 12, bgColor, true, border, border, border, border);

            sheet.CreateRow(hi);
            row = sheet.GetRow(hi);

            for (int i = 0; i < cols.Count; i++)
                ExcelUtil.SetCell(sheet, row, style, cols[i].Name, i, false, fontSize: 16);

            // 宣告數字格式
            format = xssfworkbook.CreateDataFormat();

            // 寫入查詢資料
            if (ltRes != null && ltRes.Count > 0)
            {
                // The body styles are made once, before the loop, and every data row shares them
                // instead of making new styles per cell.
                XSSFCellStyle bodyStyle0 = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Left, fontSize: 12,
                        borderTop: border,
                        borderBottom: border,
                        borderLeft: border,
                        borderRight: border);
                XSSFCellStyle bodyStyle1 = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Center, fontSize: 12,
                      borderTop: border,
                       borderBottom: border,
                       borderLeft: border,
                       borderRight: border);
                XSSFCellStyle bodyStyle2 = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, fontSize: 12,
                      borderTop: border,
                       borderBottom: border,
                       borderLeft: border,
                       borderRight: border);
                // Costs use the "#,##0" pattern, so 12345 shows as "12,345" while the cell stays
                // numeric.
                XSSFCellStyle bodyNumericStyle = ExcelUtil.BodyNumericCellStyle(format, "#,##0", sheet,
                       borderTop: border,
                        borderBottom: border,
                        borderLeft: border,
                        borderRight: border);
                // Running sum of Cost for the total row. Because it is a decimal, money amounts
                // add up without floating-point rounding.
                decimal totalAmount = 0;
                // The loop walks a copy of the list made by ToList(), not the list itself.
                foreach (OemBill.RepairItem item in ltRes.ToList())
                {
                    hi++;
                    sheet.CreateRow(hi);
                    row = sheet.GetRow(hi);

                    // `colCnt` steps 0 to 5 and must keep the same order as `cols`, or the values
                    // land under the wrong titles.
                    int colCnt = 0;
                    ExcelUtil.SetCell(sheet, row, bodyStyle0, item.RepaireDate.ToString("yyyy-MM-dd"), colCnt, false, fontSize: 16);
                    colCnt++;
                    ExcelUtil.SetCell(sheet, row, bodyStyle0, item.PropertyNo, colCnt, false, fontSize: 16);
                    colCnt++;
                    ExcelUtil.SetCell(sheet, row, bodyStyle0, item.Items, colCnt, false, fontSize: 16);
                    colCnt++;
                    ExcelUtil.SetCell(sheet, row, bodyStyle0, item.RepairingStatusString, colCnt, false, fontSize: 16);
                    colCnt++;
                    ExcelUtil.SetCell(sheet, row, bodyNumericStyle, item.Cost, colCnt, false, fontSize: 16, cellType: CellType.Numeric);
                    totalAmount += item.Cost;
                    colCnt++;
                    ExcelUtil.SetCell(sheet, row, bodyStyle0, item.Memo, colCnt, false, fontSize: 16);
                }

                // 計算總額
                hi++;
                sheet.CreateRow(hi);
                row = sheet.GetRow(hi);

                XSSFCellStyle totalTextStyle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, fontSize: 12, isFontBold: true);
                XSSFCellStyle totalStyle = ExcelUtil.BodyNumericCellStyle(format, "$#,##0", sheet, isFontBold: true);
                // The label is merged over columns 0 to 3, so the sum in column 4 lines up under
                // the 維修金額 column.
                ExcelUtil.SetCell(sheet, row, totalTextStyle, "合計總額", 0, true, hi, hi, 0, 3, fontSize: 25);
                ExcelUtil.SetCell(sheet, row, totalStyle, totalAmount, 4, cellType: CellType.Numeric, fontSize: 25);
                // Column 5 gets an empty cell with the same style so the total row is formatted
                // out to the last column.
                ExcelUtil.SetCell(sheet, row, totalTextStyle, "", 5, fontSize: 25);

                // 製作時間
                hi++;
                sheet.CreateRow(hi);
                row = sheet.GetRow(hi);
                style = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, fontSize: 10);
                // The timestamp is the server's local time when the sheet is built, merged across
                // all columns.
                ExcelUtil.SetCell(sheet, row, style, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " 製表", 0, true, hi, hi, 0, cols.Count - 1, fontSize: 20);
            }

        }


        /// <summary>
        /// Appends a shipping-fee invoice sheet built from the billing rows through
        /// GetShipmentBillInvoiceObj.
        /// </summary>
        private async Task SetShipmentInvoiceSheet(XSSFWorkbook xssfworkbook, OemBill.Query postBody, List<OemBill.ResultItem> ltRes, Market market)
        {
            Debug.AppendLog("==== SetShipmentInvoiceSheet ====");
            // 整理發票 Sheet
            InvoiceObj io = _oemService.GetShipmentBillInvoiceObj(ltRes, market);
            InvoiceSheet invoiceSheet = new InvoiceSheet
            {
                ApplyDate = io.ApplyDate,
                Buyer = io.Buyer,
                List = io.List.Select(o => new ListItem
                {
                    ModelNo = o.ModelNo,
                    Item = o.ProductName,
                    Qty = o.Qty,
                    UnitPrice = o.UnitPrice,
                    Subtotal = o.Subtotal
                }).ToList(),
                Subtotal = io.Subtotal,
                TotalTax = io.TotalTax,
                TotalAmt = io.TotalAmt,
            };

            // The sheet name below is built from StartDate's own month, so month 3 gives ".03".
            string hrvYearMonth = postBody.StartDate.AddMonths(1).ToString("yyyyMM");
            // 下月 sheet 名稱
            string nextSheetName = (postBody.StartDate.Year - 1911).ToString() + "." + postBody.StartDate.Month.ToString("00") + "運費銷貨單";

            await _reportHelperService.SetInvoiceSheet(xssfworkbook, invoiceSheet, nextSheetName);

        }

        /// <summary>
        /// Appends a cleaning-fee invoice sheet. Unlike the other two invoice helpers, it checks
        /// `io.List` for null and empty, and then passes an empty list on.
        /// </summary>
        private async Task SetCleanInvoiceSheet(XSSFWorkbook xssfworkbook, OemBill.Query postBody, List<OemBill.ResultItem> ltRes, Market market)
        {
            Debug.AppendLog("==== SetCleanInvoiceSheet ====");
            // 整理發票 Sheet
            InvoiceObj io = _oemService.GetCleanBillInvoiceObj(ltRes, market);
            List<ListItem> listItem = new List<ListItem>();
            // A null or empty `io.List` leaves `listItem` empty instead of throwing, so the
            // invoice is still drawn with no lines.
            if (io.List != null && io.List.Count > 0)
            {
                foreach (var o in io.List)
                {
                    var item = new ListItem
                    {
                        ModelNo = o.ModelNo,
                        Item = o.ProductName,
                        Qty = o.Qty,
                        UnitPrice = o.UnitPrice,
                        Subtotal = o.Subtotal
                    };
                    listItem.Add(item);
                }
            }
            InvoiceSheet invoiceSheet = new InvoiceSheet
            {
                ApplyDate = io.ApplyDate,
                Buyer = io.Buyer,
                List = listItem,
                Subtotal = io.Subtotal,
                TotalTax = io.TotalTax,
                TotalAmt = io.TotalAmt,
            };

            string hrvYearMonth = postBody.StartDate.AddMonths(1).ToString("yyyyMM");
            // 下月 sheet 名稱
            string nextSheetName = (postBody.StartDate.Year - 1911).ToString() + "." + postBody.StartDate.Month.ToString("00") + "清潔費銷貨單";

            await _reportHelperService.SetInvoiceSheet(xssfworkbook, invoiceSheet, nextSheetName);

        }

        /// <summary>
        /// Appends a repair-fee invoice sheet from repair items through GetRepairBillInvoiceObj.
        /// The item mapping is the same as in the shipping version.
        /// </summary>
        private async Task SetRepairInvoiceSheet(XSSFWorkbook xssfworkbook, OemBill.Query postBody, List<OemBill.RepairItem> ltRes, Market market)
        {
            Debug.AppendLog("==== SetRepairInvoiceSheet ====");
            // 整理發票 Sheet
            InvoiceObj io = _oemService.GetRepairBillInvoiceObj(ltRes, market);
            InvoiceSheet invoiceSheet = new InvoiceSheet
            {
                ApplyDate = io.ApplyDate,
                Buyer = io.Buyer,
                List = io.List.Select(o => new ListItem
                {
                    ModelNo = o.ModelNo,
                    Item = o.ProductName,
                    Qty = o.Qty,
                    UnitPrice = o.UnitPrice,
                    Subtotal = o.Subtotal
                }).ToList(),
                Subtotal = io.Subtotal,
                TotalTax = io.TotalTax,
                TotalAmt = io.TotalAmt,
            };

            string hrvYearMonth = postBody.StartDate.AddMonths(1).ToString("yyyyMM");
            // 下月 sheet 名稱
            string nextSheetName = (postBody.StartDate.Year - 1911).ToString() + "." + postBody.StartDate.Month.ToString("00") + "維修費銷貨單";

            await _reportHelperService.SetInvoiceSheet(xssfworkbook, invoiceSheet, nextSheetName);

        }
        #endregion

        #region 代工_輔具清消維修記錄

        /// <summary>
        /// Returns one page of OEM repair history. Either of the two listed auth codes is passed to
        /// the filter.
        /// </summary>
        [AdminAuthorizeFilter(Auth.Code.OemCategory, Auth.Code.OemRepair)]
        [HttpPost]
        public async Task<dynamic> GetRepairHistory([FromBody] Query postBody)
        {
            Debug.AppendLog("=================================== OemController.GetRepairHistory ====================================");
            try
            {
                // -1 stands for no market chosen, so the admin's own market is looked up and used
                // for the query.
                if (postBody.MarketId == -1) postBody.MarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);

                var q = _reportService.OemRepairHistoryQuery(postBody);
                // The total is counted on the full filtered query before paging, so it reports
                // every matching row and not just this page.
                int total = q.Count();

                // CurrentPage starts at 1: page 3 with PageSize 20 skips 40 rows and takes the
                // next 20. A CurrentPage of 0 or less would give a negative Skip.
                List<ResultItem> lt = await q.Skip(postBody.PageSize * (postBody.CurrentPage - 1))
                        .Take(postBody.PageSize)
                        .ToListAsync();

                // Only the rows on this page are enriched into display items.
                var list = await _reportService.GetOemRepairHistoryList(lt);

                // The page is wrapped together with the total count and the paging values so the
                // client can draw the pager.
                return ConvertHelper.GetPageList(list, total, postBody.CurrentPage, postBody.PageSize);

            }
            catch (Exception ex)
            {
                Debug.AppendLog(ex.ToString());
                // A bare throw passes the exception on with its stack trace intact, after it has
                // been logged.
                throw;
            }

        }

        /// <summary>
        /// Exports the whole filtered repair history, with no paging, as a two-sheet workbook: a
        /// summary by status and a detail list.
        /// </summary>
        [AdminAuthorizeFilter(Auth.Code.OemRepair)]
        [HttpPost]
        public async Task<dynamic> ExportStock([FromBody] Query postBody)
        {
            Debug.AppendLog("=================================== 代工_輔具清消維修記錄 (匯出報表) OemController.ExportStock ====================================");

            if (postBody.MarketId == -1) postBody.MarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);

            //  代工報告 (輔具清消維修記錄)
            XSSFWorkbook xssfworkbook = new XSSFWorkbook();

            var q = _reportService.OemRepairHistoryQuery(postBody);

            // Every matching row is loaded into memory, because the export has no Skip or Take.
            List<ResultItem> lt = await q.ToListAsync();

            var list = await _reportService.GetOemRepairHistoryList(lt);


            // Sheet (庫存總表)
            List<ItemsTitle> cols = new List<ItemsTitle>
            {
                new ItemsTitle{ Name = "產品大分類", Width = 20},
                new ItemsTitle{ Name = "產品小分類", Width = 20},
                new ItemsTitle{ Name = "型號", Width = 25},
                new ItemsTitle{ Name = "尺寸", Width = 10}
            };

            // The status list sets the order of the summary's status columns.
            List<dynamic> status = _stockService.OemStockStatus();

            foreach (dynamic s in status)
            {
                // A null or empty Status filter lets every status through. Otherwise, statuses not
                // in the filter get no column.
                if (postBody.Status != null && postBody.Status.Count > 0)
                {
                    if (!postBody.Status.Contains((int)s.Value)) continue;
                }

                // A status gets a column only if at least one row has it. For example, a filter of
                // statuses {1,2}, where only 2 appears in the data, adds one column after the four
                // fixed ones.
                if (list.Count(o => o.Status == (int)s.Value) > 0) cols.Add(new ItemsTitle { Name = s.Display, Width = 26 });
            }
            // The full status list goes along with cols, so the summary helper has status values
            // beside the filtered column titles.
            _reportService.SetStockSummarySheet(xssfworkbook, list, postBody, cols, status);

            // Sheet (庫存明細)
            cols = new List<ItemsTitle>
                {
                    new ItemsTitle{ Name = "產品大分類", Width = 20},
                    new ItemsTitle{ Name = "產品小分類", Width = 20},
                    new ItemsTitle{ Name = "型號", Width = 25},
                    new ItemsTitle{ Name = "產編", Width = 25},
                    new ItemsTitle{ Name = "尺寸", Width = 10},
                    new ItemsTitle{ Name = "狀態", Width = 25},
                    new ItemsTitle{ Name = "維修費用", Width = 12},
                };

            // The detail sheet always uses these seven fixed columns, whatever the status filter.
            _reportService.SetStockListSheet(xssfworkbook, list, cols);

            // Write Excel File
            var memoryStream = new MemoryStream();
            xssfworkbook.Write(memoryStream);
            // The Chinese base name is URL-encoded and a yyyyMMddHHmmss timestamp is added, so the
            // exports get distinct names.
            var excelName = System.Web.HttpUtility.UrlEncode("輔具清消維修記錄", System.Text.Encoding.UTF8) + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xlsx";
            // ToArray copies the whole written workbook out of the stream as the response body,
            // with the xlsx content type.
            return File(memoryStream.ToArray(), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", excelName);
        }

        #endregion

        #region 代工維修紀錄

        /// <summary>
        /// Returns OEM maintenance records for the query, in two steps: the service loads the log
        /// items, then shapes the result.
        /// </summary>
        [AdminAuthorizeFilter(Auth.Code.OemMaintenanceList)]
        [HttpPost]
        public async Task<dynamic> GetMaintenance([FromBody] Maintenance.Query postBody)
        {
            Debug.AppendLog("=================================== ReportController.GetMaintenance ====================================");
            // The log items are loaded first and passed into GetMaintenance, which builds the
            // response object from them.
            List<MaintenanceLogItem> li = await _reportService.GetOemMaintenancesLogItems(postBody);

            // 組返回資料
            var res = _reportService.GetMaintenance(postBody, li);

            return res;
        }

        #endregion
    }
}
