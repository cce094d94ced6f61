/*
 * Turns repair-related stock log records into Excel reports built with NPOI. SetStockListSheet
 * writes one flat list sheet from rows the caller supplies. The other path has three steps:
 * GetMaintenancesLogItems and GetOemMaintenancesLogItems fetch log rows whose status is in
 * ltMaintenanceStockStatus, GetMaintenance groups them into Sunday-based weeks and days with
 * per-status lists, and ExportMaintenance writes that result as a multi-sheet workbook. The order
 * of ltMaintenanceStockStatus sets the order of status columns and rows in every grouped list and
 * sheet.
 */
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Models;
using static ZendeVio.Admin.Models.Export;
using static ZendeVio.Admin.Models.ReportService;
using RepairHistory = ZendeVio.Admin.Models.ReportService.RepairHistory;
using static ZendeVio.Admin.Models.Report.Maintenance;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using Microsoft.EntityFrameworkCore;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Velvevio;

namespace ZendeVio.Admin.Services
{
    public partial class ReportService : IReportService
    {
        #region 匯出Excel
        #region 輔具清單
        /// <summary>
        /// 產生XSSFWorkbook SheetStock輔具清單
        /// </summary>
        /// <param name="xssfworkbook"></param>
        /// <param name="ltRes"></param>
        /// <param name="cols"></param>
        public void SetStockListSheet(XSSFWorkbook xssfworkbook, 
            List<RepairHistory.ResultItem> ltRes,
            List<ItemsTitle> cols)
        {
            Debug.AppendLog("==== SetStockListSheet ====");
            #region Sheet解析度
            ISheet sheet = xssfworkbook.CreateSheet("輔具清單");
            for (int i = 0; i < cols.Count; i++)
            {
                // NPOI column widths are in 1/256 of a character, so Width counts characters; a
                // Width of 15 becomes 3840 units.
                sheet.SetColumnWidth(i, 256 * cols[i].Width);
            }
            #endregion

            #region 標題列
            int rowStart = 0;
            var fontColor = IndexedColors.White.Index;
            var bgColor = IndexedColors.Grey50Percent.Index;
            var border = BorderStyle.Thin;
            var cellStyleTitle = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, bgColor, 12, fontColor, true, border, border, border, border);
            sheet.CreateRow(rowStart);
            var row = sheet.GetRow(rowStart);
            for (int i = 0; i < cols.Count; i++)
            {
                ExcelUtil.SetCell(sheet, row, cellStyleTitle, cols[i].Name, i);
            }
            #endregion

            var dataFormat = xssfworkbook.CreateDataFormat();
            #region 資料列
            // With a null or empty list the sheet keeps only its header row, and no timestamp
            // footer is written.
            if (ltRes != null && ltRes.Count > 0)
            {
                var cellStyleLeft = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Left, 0, 12, -1, false, border, border, border, border);
                var cellStyleCenter = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Center, 0, 12, -1, false, border, border, border, border);
                var cellStyleRight = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 12, -1, false, border, border, border, border);
                var cellStyleMoney = ExcelUtil.BodyNumericCellStyle(dataFormat, "#,##0", sheet, false, border, border, border, border);
                foreach (var item in ltRes)
                {
                    rowStart++;
                    sheet.CreateRow(rowStart);
                    row = sheet.GetRow(rowStart);
                    int colStart = 0;
                    // Data cells go in a fixed seven-column order no matter what cols contains, so
                    // the headers in cols must be listed in this same order to line up.
                    ExcelUtil.SetCell(sheet, row, cellStyleLeft, item.ParentCategoryName, colStart);
                    colStart++;
                    ExcelUtil.SetCell(sheet, row, cellStyleLeft, item.CategoryName, colStart);
                    colStart++;
                    ExcelUtil.SetCell(sheet, row, cellStyleLeft, item.ProductCode, colStart);
                    colStart++;
                    ExcelUtil.SetCell(sheet, row, cellStyleLeft, item.PropertyNo, colStart);
                    colStart++;
                    ExcelUtil.SetCell(sheet, row, cellStyleLeft, item.SeatWidthAttrName, colStart);
                    colStart++;
                    ExcelUtil.SetCell(sheet, row, cellStyleLeft, item.StatusString, colStart);
                    colStart++;
                    // The cost is written as a numeric cell with the "#,##0" format, so 12345
                    // shows as 12,345 and stays usable in Excel formulas.
                    ExcelUtil.SetCell(sheet, row, cellStyleMoney, item.RepairingCost, colStart, cellType: CellType.Numeric);
                }

                rowStart++;
                sheet.CreateRow(rowStart);
                row = sheet.GetRow(rowStart);
                cellStyleTitle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 10, -1, false, BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None);
                // The footer row sits just below the last data row. It is merged from column 0 to
                // cols.Count - 1 and stamped with the server's local time.
                ExcelUtil.SetCell(sheet, row, cellStyleTitle, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " 製表", 0,
                    withMerged: true, firstRow: rowStart, lastRow: rowStart, firstCol: 0, lastCol: cols.Count - 1, rowHeight: 20);
            }
            #endregion
        }
        #endregion

        #region 保修率統計表

        #region 取得status
        /// <summary>
        /// Each get builds a new two-item list. Every loop over it runs in this order, so adding a
        /// status adds a column or row to each report without other changes.
        /// </summary>
        public List<short> ltMaintenanceStockStatus
        {
            get
            {
                var ltStatus = new List<short>()
                {
                    700,
                    800
                };
                return ltStatus;
            }
        }
        #endregion

        #region Stock_log wherein 送修 OR 拆機保固
        /// <summary>
        /// 取得Stock_log wherein 送修 OR 拆機保固
        /// </summary>
        /// <returns></returns>
        public async Task<List<MaintenanceLogItem>> GetMaintenancesLogItems(Query postBody)
        {
            // The range ends at EndDate plus one day with a strict less-than, so the whole EndDate
            // day is included when EndDate is at midnight. The inner join drops logs whose stock
            // row is soft-deleted or fails the property filter.
            var query = _stockLogRepo.ReadOnly().Where(r => r.DeleteDatetime == null
                && ltMaintenanceStockStatus.Contains(r.Status)
                && r.CreateDatetime >= postBody.StartDate
                && r.CreateDatetime < postBody.EndDate.AddDays(1))
                .Join(_stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null
                    && (postBody.PropertyNo == null || r.PropertyNo.ToLower().Contains(postBody.PropertyNo.Trim().ToLower()))), 
                log => log.StockId,
                stock => stock.Id,
                (_log, _stock) => new MaintenanceLogItem
                {
                    StockId = _log.StockId,
                    Status = _log.Status,
                    CreateDatetime = _log.CreateDatetime,
                    ProductId = _stock.ProductId,
                    PropertyNo = _stock.PropertyNo
                });
            // The generated SQL is logged before the query runs.
            Velvevio.Debug.AppendLog(query.ToQueryString());
            var ltResult = await query.ToListAsync();

            return ltResult;
        }
        #endregion


        #region Oem_stock_log wherein 送修 OR 拆機保固
        /// <summary>
        /// 取得Oem_stock_log wherein 送修 OR 拆機保固
        /// </summary>
        /// <returns></returns>
        public async Task<List<MaintenanceLogItem>> GetOemMaintenancesLogItems(Query postBody)
        {
            // Same filter and projection as GetMaintenancesLogItems, but run against the OEM log
            // and stock tables. The result type is identical, so either list fits GetMaintenance.
            var query = _oemStockLogRepo.ReadOnly().Where(r => r.DeleteDatetime == null
                && ltMaintenanceStockStatus.Contains(r.Status)
                && r.CreateDatetime >= postBody.StartDate
                && r.CreateDatetime < postBody.EndDate.AddDays(1))
                .Join(_oemStockRepo.ReadOnly().Where(r => r.DeleteDatetime == null
                    && (postBody.PropertyNo == null || r.PropertyNo.ToLower().Contains(postBody.PropertyNo.Trim().ToLower()))),
                log => log.StockId,
                stock => stock.Id,
                (_log, _stock) => new MaintenanceLogItem
                {
                    StockId = _log.StockId,
                    Status = _log.Status,
                    CreateDatetime = _log.CreateDatetime,
                    ProductId = _stock.ProductId,
                    PropertyNo = _stock.PropertyNo
                });
            Velvevio.Debug.AppendLog(query.ToQueryString());
            var ltResult = await query.ToListAsync();

            return ltResult;
        }
        #endregion

        #region GetMaintenance
        /// <summary>
        /// 依時間區間取得修週報表資料
        /// </summary>
        /// <param name="postBody">查詢條件內容</param>
        /// <param name="ltLogItemAll"></param>
        /// <returns></returns>
        public ResultItem GetMaintenance(Query postBody, List<MaintenanceLogItem> ltLogItemAll)
        {
            DateTime minDate = postBody.StartDate;
            // This is an exclusive upper bound, one day past EndDate, so the last requested day is
            // fully covered.
            DateTime maxDate = postBody.EndDate.AddDays(1);
            
            int intMinDayOfWeek = (int)minDate.DayOfWeek;
            // DayOfWeek counts Sunday as 0, so the start moves back to the preceding Sunday. A
            // Wednesday start (3) moves back 3 days, and the days before StartDate become padding.
            if (intMinDayOfWeek != 0)
            {
                minDate = minDate.AddDays(-intMinDayOfWeek);
            }
            
            var ltWeek = new List<WeekObj>();
            var days = OrderHelper.Days(minDate, maxDate);
            // Weeks are the day count divided by 7, rounded up. For example, 10 days gives 3
            // weeks, or 21 day slots, so the last week can run past EndDate.
            var loopWeek = Math.Ceiling((decimal)days / 7);
            for (int i = 0; i < loopWeek; i++)
            {
                //先組統計
                var weekObj = new WeekObj()
                {
                    indexWeek = i,
                    ltDate = new List<DateObj>(),
                    ltStatus = new List<StatusItem>()
                };
                // minDate moves forward one day per slot and is never reset, so each week
                // continues where the previous week ended.
                for (int j = 0; j < 7; j++)
                {
                    var dateObj = new DateObj()
                    {
                        Date = minDate,
                        IsQueryRange = (minDate >= postBody.StartDate && minDate < postBody.EndDate.AddDays(1)),
                        List = new List<StatusItem>()
                    };
                    foreach (var intStatus in ltMaintenanceStockStatus)
                    {
                        var statusItem = new StatusItem()
                        {
                            Status = intStatus,
                            List = getLogItems(ltLogItemAll, intStatus, minDate, minDate)
                        };
                        dateObj.List.Add(statusItem);
                    }

                    weekObj.ltDate.Add(dateObj);
                    minDate = minDate.AddDays(1);
                }

                // The first and seventh slots define the week. These bounds give the label and the
                // window [first, seventh + 1 day), which covers all seven days, padding included.
                var minDate2 = weekObj.ltDate.Min(o => o.Date);
                var maxDate2 = weekObj.ltDate.Max(o => o.Date);
                weekObj.StartDate = minDate2.ToString("yyyy/MM/dd");
                weekObj.EndDate = maxDate2.ToString("yyyy/MM/dd");
                foreach (var intStatus in ltMaintenanceStockStatus)
                {
                    var statusItem = new StatusItem()
                    {
                        Status = intStatus,
                        List = getLogItems(ltLogItemAll, intStatus, minDate2, maxDate2)
                    };
                    weekObj.ltStatus.Add(statusItem);
                }

                ltWeek.Add(weekObj);
            }
            var resObj = new ResultItem()
            {
                List = ltWeek,
                ltStatus = new List<StatusItem>()
            };
            foreach (var intStatus in ltMaintenanceStockStatus)
            {
                var statusItem = new StatusItem()
                {
                    Status = intStatus,
                    List = getLogItems(ltLogItemAll, intStatus, null, null)
                };
                resObj.ltStatus.Add(statusItem);
            }

            return resObj;
        }

        /// <summary>
        /// Keeps logs of one status whose CreateDatetime is at or after minDate and before maxDate
        /// plus one day. Either bound can be null to leave that side open. The result is projected
        /// to LogItem, which drops Status because the enclosing StatusItem already holds it.
        /// </summary>
        private List<LogItem> getLogItems(List<MaintenanceLogItem> ltLogItemAll, short status, DateTime? minDate, DateTime? maxDate)
        {
            return ltLogItemAll.Where(o =>
            {
                if (o.Status == status)
                {
                    if (null != minDate && o.CreateDatetime < minDate)
                    {
                        return false;
                    }

                    if (null != maxDate)
                    {
                        // maxDate is treated as a whole day, so a log at 23:59 on maxDate counts
                        // and one at 00:00 the next day does not.
                        return o.CreateDatetime < maxDate.Value.AddDays(1);
                    }
                    else
                    {
                        return true;
                    }
                }

                return false;
            }).Select(o => new LogItem
            {
                StockId = o.StockId,
                ProductId = o.ProductId,
                PropertyNo = o.PropertyNo,
                CreateDatetime = o.CreateDatetime
            }).ToList();
        }
        #endregion

        #region 匯出Excel
        /// <summary>
        /// 匯出修週報表
        /// </summary>
        /// <param name="resObj"></param>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <returns></returns>
        public MemoryStream ExportMaintenance(ResultItem resObj, DateTime startDate, DateTime endDate)
        {
            var xssf = new XSSFWorkbook();
            // The sheets appear in the workbook in the order these calls run.
            SetMaintenanceSmmarySheet(xssf, resObj, startDate, endDate);
            SetMaintenanceWeekSheet(xssf, resObj);
            SetMaintenanceDateSheet(xssf, resObj);
            SetMaintenanceDetailSheet(xssf, resObj);

            var outputStream = new MemoryStream();
            xssf.Write(outputStream);
            return outputStream;
        }

        #region SetMaintenanceSmmarySheet
        /// <summary>
        /// Builds a date-range caption in row 0, a header in row 1, and then one row per status in
        /// resObj.ltStatus, giving its label and its overall log count.
        /// </summary>
        private void SetMaintenanceSmmarySheet(XSSFWorkbook xssfworkbook, ResultItem resObj, DateTime startDate, DateTime endDate)
        {
            Debug.AppendLog("==== SetMaintenanceSmmarySheet ====");
            #region Sheet解析度
            var sheet = xssfworkbook.CreateSheet("總計");
            var cols = new List<ItemsTitle>()
            {
                new ItemsTitle()
                {
                    Name = "類型",
                    Width = 15
                },
                new ItemsTitle()
                {
                    Name = "數量",
                    Width = 20
                }
            };
            for (int i = 0; i < cols.Count; i++)
            {
                sheet.SetColumnWidth(i, 256 * cols[i].Width);
            }
            #endregion

            #region ColBody
            var cellStyleLeft = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Left);
            var cellStyleCenter = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Center);
            var cellStyleRight = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right);
            #endregion

            int rowStart = 0;
            sheet.CreateRow(rowStart);
            var row = sheet.GetRow(rowStart);
            // The caption shows the dates passed in, not the Sunday-aligned dates used for the
            // weeks.
            ExcelUtil.SetCell(sheet, row, cellStyleLeft, "日期：" + startDate.ToString("yyyy/MM/dd") + " ~ " + endDate.ToString("yyyy/MM/dd"), 0);

            #region HeaderCell
            rowStart++;
            var cellStyleTitle = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center);
            sheet.CreateRow(rowStart);
            row = sheet.GetRow(rowStart);
            for (int i = 0; i < cols.Count; i++)
            {
                ExcelUtil.SetCell(sheet, row, cellStyleTitle, cols[i].Name, i);
            }
            #endregion

            rowStart++;
            sheet.CreateRow(rowStart);
            row = sheet.GetRow(rowStart);
            // The row for the next status is created at the end of each pass, so one empty row
            // remains after the last status.
            foreach (var item in resObj.ltStatus)
            {
                ExcelUtil.SetCell(sheet, row, cellStyleCenter, item.StatusString, 0);
                ExcelUtil.SetCell(sheet, row, cellStyleRight, item.List.Count, 1);
                rowStart++;
                sheet.CreateRow(rowStart);
                row = sheet.GetRow(rowStart);
            }
        }
        #endregion

        #region SetMaintenanceWeekSheet
        private void SetMaintenanceWeekSheet(XSSFWorkbook xssfworkbook, ResultItem resObj)
        {
            Debug.AppendLog("==== SetMaintenanceWeekSheet ====");
            #region Sheet解析度
            // Builds one column for the week range plus one column per status, one row per week,
            // and a bold total row.
            var sheet = xssfworkbook.CreateSheet("週統計");
            var cols = new List<ItemsTitle>()
            {
                new ItemsTitle()
                {
                    Name = "日期",
                    Width = 25
                }
            };
            // Status columns follow resObj.ltStatus, which follows ltMaintenanceStockStatus.
            foreach (var item in resObj.ltStatus)
            {
                cols.Add(new ItemsTitle()
                {
                    Name = item.StatusString,
                    Width = 15
                });
            }
            for (int i = 0; i < cols.Count; i++)
            {
                sheet.SetColumnWidth(i, 256 * cols[i].Width);
            }
            #endregion

            #region 標題列
            int rowStart = 0;
            var cellStyleTitle = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center);
            sheet.CreateRow(rowStart);
            var row = sheet.GetRow(rowStart);
            for (int i = 0; i < cols.Count; i++)
            {
                ExcelUtil.SetCell(sheet, row, cellStyleTitle, cols[i].Name, i);
            }
            #endregion

            #region 資料列
            // If there are no weeks, only the header row is written, with no total row.
            if (resObj.List != null && resObj.List.Count > 0)
            {
                var cellStyleLeft = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Left);
                var cellStyleCenter = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Center);
                var cellStyleRight = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right);
                int colStart = 0;
                foreach (var item in resObj.List)
                {
                    rowStart++;
                    sheet.CreateRow(rowStart);
                    row = sheet.GetRow(rowStart);
                    colStart = 0;
                    ExcelUtil.SetCell(sheet, row, cellStyleCenter, item.StartDate + " ~ " + item.EndDate, colStart);

                    // Each week's ltStatus is built in the same status order as resObj.ltStatus,
                    // which keeps each count under its matching header column.
                    foreach (var itemStatusList in item.ltStatus)
                    {
                        colStart++;
                        ExcelUtil.SetCell(sheet, row, cellStyleRight, itemStatusList.List.Count, colStart);
                    }
                }

                rowStart++;
                sheet.CreateRow(rowStart);
                row = sheet.GetRow(rowStart);
                cellStyleTitle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, isBold: true);
                colStart = 0;
                ExcelUtil.SetCell(sheet, row, cellStyleTitle, "總計", colStart);

                // The totals come from the overall unfiltered lists, not from summing the week
                // rows. They match the sum of the weeks only if every log falls inside the
                // Sunday-aligned weeks.
                foreach (var itemStatusList in resObj.ltStatus)
                {
                    colStart++;
                    ExcelUtil.SetCell(sheet, row, cellStyleTitle, itemStatusList.List.Count, colStart);
                }
            }
            #endregion
        }
        #endregion

        #endregion

        #endregion
        #endregion
    }
}
