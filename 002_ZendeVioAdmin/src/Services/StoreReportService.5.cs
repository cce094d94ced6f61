/*
 * Builds two worksheets of a store reconciliation workbook with NPOI: a rental sheet and a
 * freightage sheet. Each method picks a report month from the query and names its sheet by the
 * year minus 1911 and a two-digit month. It then sets column widths, writes the shared fixed
 * header, a merged title row, the market/store header and a gray column-title row. After that come
 * one bordered row per item and a bold total row. A single rowIndex is advanced before each new
 * row and passed by ref to SetMarketHeader so rows never overlap. Item rows and the total row are
 * written only when the list has items; otherwise the sheet stops at the column titles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Models.Export;
using ZendeVio.Admin.Models.Report.Store;
using ZendeVio.Admin.Models.Report.Store.Result;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Interfaces;
using Microsoft.EntityFrameworkCore;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Velvevio;
using static ZendeVio.Admin.Enums.EnumRepo;
using Query = ZendeVio.Admin.Models.Report.Store.Query;

namespace ZendeVio.Admin.Services
{
    public partial class StoreReportService : IStoreReportService
    {
        /// <summary>
        /// 租賃明細報表
        /// </summary>
        private async Task SetRentalSheet(XSSFWorkbook xssfworkbook, Query postBody, List<Rentaltem> ltRes, Market market, Store store)
        {
            Debug.AppendLog("==== SetRentalSheet ====");
            var reportDate = DateTime.MinValue;
            // These checks run in order, so a later non-empty date overrides an earlier one:
            // VerifiedMon wins over EndDateFrom, which wins over StartDateFrom. If none is set,
            // reportDate stays DateTime.MinValue (year 1, January).
            if (postBody.StartDateFrom is not null && postBody.StartDateFrom > DateTime.MinValue) reportDate = postBody.StartDateFrom.Value;
            if (postBody.EndDateFrom is not null && postBody.EndDateFrom > DateTime.MinValue) reportDate = postBody.EndDateFrom.Value;
            if (postBody.VerifiedMon is not null && postBody.VerifiedMon > DateTime.MinValue) reportDate = postBody.VerifiedMon.Value;
            // For March 2024 this gives 2024 - 1911 = 113 and the sheet name "113.03租賃". With no
            // date set it becomes "-1910.01租賃".
            var fileName = (reportDate.Year - 1911) + "." + reportDate.Month.ToString("00") + "租賃";
            var sheet = xssfworkbook.CreateSheet(fileName);
            var cols = new List<ItemsTitle>
            {
                new() { Name = "項目", Width = 35 },
                new() { Name = "座寬", Width = 10 },
                new() { Name = "產編", Width = 20 },
                new() { Name = "類型", Width = 20 },
                new() { Name = "承租人", Width = 20 },
                new() { Name = "使用人", Width = 20 },
                new() { Name = "門市", Width = 20 },
                new() { Name = "起租日期", Width = 15 },
                new() { Name = "計租(起)", Width = 15 },
                new() { Name = "計租(尾)", Width = 15 },
                new() { Name = "租賃狀態", Width = 15 },
                new() { Name = "數量", Width = 10 },
                new() { Name = "租借期數", Width = 10 },
                new() { Name = "營業額", Width = 10 },
                new() { Name = "對帳金額", Width = 10 },
                new() { Name = "訂單編號", Width = 25 },
                new() { Name = "備註", Width = 30 },
            };
            // Widths are in 1/256 of a character, so Width 35 becomes 8960 units. Column order
            // here must match the order in which cells are written below.
            for (var i = 0; i < cols.Count; i++) sheet.SetColumnWidth(i, 256 * cols[i].Width);
            var rowIndex = 0;
            // The helper returns a row index that is incremented before the title row is created,
            // so the title starts below the fixed header.
            rowIndex = await _reportHelperService.SetFixHeader(sheet, rowIndex);
            rowIndex++;
            var cellStyle = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, IndexedColors.White.Index, 14, -1, true);
            sheet.CreateRow(rowIndex);
            var row = sheet.GetRow(rowIndex);
            // The title is merged from column 0 to cols.Count - 3, which is column 14 of the 17
            // columns. The order-number and memo columns are left out of the merge. The month has
            // no leading zero here, e.g. "3月份租賃對帳單".
            ExcelUtil.SetCell(sheet, row, cellStyle, reportDate.Month + "月份租賃對帳單", 0, true, rowIndex, rowIndex, 0, cols.Count - 3, null, 20);
            // rowIndex is passed by ref so the rows this helper writes advance the shared counter.
            // It uses the same 0 to 14 span as the title.
            _reportHelperService.SetMarketHeader(sheet, ref rowIndex, cellStyle, market, store, 0, cols.Count - 3);
            rowIndex++;
            var colorIndex = IndexedColors.White.Index;
            var grayColorIndex = IndexedColors.Grey50Percent.Index;
            var borderStyle = BorderStyle.Thin;
            // The column-title style uses the gray fill, the white color index, bold 12-point text
            // and thin borders on all four sides.
            cellStyle = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, grayColorIndex, 12, colorIndex, true, borderStyle, borderStyle, borderStyle, borderStyle);
            sheet.CreateRow(rowIndex);
            row = sheet.GetRow(rowIndex);
            for (var i = 0; i < cols.Count; i++)
            {
                ExcelUtil.SetCell(sheet, row, cellStyle, cols[i].Name, i, false, 0, 0, 0, 0, null, 16);
            }
            // A null or empty list skips both the item rows and the total row.
            if (ltRes is not null && ltRes.Count > 0)
            {
                // Styles are created once here and reused for every cell. Creating them per cell
                // would add a new style to the workbook for each cell.
                var colStyle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Left, 0, 12, -1, false, borderStyle, borderStyle, borderStyle, borderStyle);
                var cenStyle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Center, 0, 12, -1, false, borderStyle, borderStyle, borderStyle, borderStyle);
                var rightStyle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 12, -1, false, borderStyle, borderStyle, borderStyle, borderStyle);
                var cellDataFormat = xssfworkbook.CreateDataFormat();
                var numberStyle = ExcelUtil.BodyNumericCellStyle(cellDataFormat, "#,##0", sheet, false, borderStyle, borderStyle, borderStyle, borderStyle);
                var amountStyle = ExcelUtil.BodyNumericCellStyle(cellDataFormat, "$#,##0", sheet, false, borderStyle, borderStyle, borderStyle, borderStyle);
                // The running total is an int and is added to with item.TotalCost, so TotalCost
                // must convert implicitly to int.
                var totalTotalCost = 0;
                foreach (var item in ltRes)
                {
                    rowIndex++;
                    sheet.CreateRow(rowIndex);
                    row = sheet.GetRow(rowIndex);
                    // colIndex is incremented before each cell after the first, so cell positions
                    // follow the cols list. Inserting a column means changing cols, this sequence
                    // and the fixed indexes in the total row together.
                    var colIndex = 0;
                    ExcelUtil.SetCell(sheet, row, colStyle, item.ProductCode, colIndex, false, 0, 0, 0, 0, null, 16);
                    colIndex++;
                    ExcelUtil.SetCell(sheet, row, colStyle, item.SeatWidthAttrName, colIndex, false, 0, 0, 0, 0, null, 16);
                    colIndex++;
                    // All stock property numbers go into one comma-separated cell. string.Join
                    // needs a non-null collection.
                    ExcelUtil.SetCell(sheet, row, colStyle, string.Join(",", item.StockPropertyNos), colIndex, false, 0, 0, 0, 0, null, 16);
                    var str1 = "";
                    // The type column stays blank for Selling and Return rows and shows
                    // BuyTypeString for every other buy type.
                    if (item.EN_BuyType != Models.Condition.BuyType.Selling && item.EN_BuyType != Models.Condition.BuyType.Return)
                    {
                        str1 = item.BuyTypeString;
                    }
                    colIndex++;
                    ExcelUtil.SetCell(sheet, row, cenStyle, str1, colIndex, false, 0, 0, 0, 0, null, 16);
                    colIndex++;
                    ExcelUtil.SetCell(sheet, row, colStyle, item.TenantName, colIndex, false, 0, 0, 0, 0, null, 16);
                    colIndex++;
                    ExcelUtil.SetCell(sheet, row, colStyle, item.DeliveryReceiver, colIndex, false, 0, 0, 0, 0, null, 16);
                    colIndex++;
                    ExcelUtil.SetCell(sheet, row, colStyle, item.OwnerStoreName, colIndex, false, 0, 0, 0, 0, null, 16);
                    // AddProject rows show "*" as the lease start. Other rows show the date as
                    // yyyy-MM-dd, or an empty cell when FirstDate is null.
                    str1 = "*";
                    if (item.EN_BuyType != Models.Condition.BuyType.AddProject)
                    {
                        str1 = item.FirstDate is not null ? item.FirstDate.Value.ToString("yyyy-MM-dd") : "";
                    }
                    colIndex++;
                    ExcelUtil.SetCell(sheet, row, cenStyle, str1, colIndex, false, 0, 0, 0, 0, null, 16);
                    var str2 = "*";
                    var str3 = "*";
                    // Billing start and end dates are shown only for Selling, Attach and Return
                    // rows. Every other type keeps "*" in both columns.
                    if (item.EN_BuyType == Models.Condition.BuyType.Selling || item.EN_BuyType == Models.Condition.BuyType.Attach || item.EN_BuyType == Models.Condition.BuyType.Return)
                    {
                        str2 = item.StartDate is not null ? item.StartDate.Value.ToString("yyyy-MM-dd") : "";
                        str3 = item.EndDate is not null ? item.EndDate.Value.ToString("yyyy-MM-dd") : "";
                    }
                    colIndex++;
                    ExcelUtil.SetCell(sheet, row, cenStyle, str2, colIndex, false, 0, 0, 0, 0, null, 16);
                    colIndex++;
                    ExcelUtil.SetCell(sheet, row, cenStyle, str3, colIndex, false, 0, 0, 0, 0, null, 16);
                    colIndex++;
                    ExcelUtil.SetCell(sheet, row, cenStyle, item.StatusString, colIndex, false, 0, 0, 0, 0, null, 16);
                    colIndex++;
                    // Quantity is written as a number with the "#,##0" format, so 1200 displays as
                    // 1,200.
                    ExcelUtil.SetCell(sheet, row, numberStyle, item.Qty, colIndex, false, 0, 0, 0, 0, CellType.Numeric, 16);
                    str1 = "";
                    // The period column is filled only when EN_PeriodType is above zero. It joins
                    // PeriodQty formatted with thousands separators to the first character of
                    // PeriodTypeString, e.g. 12 and "X..." give "12X". PeriodTypeString must be
                    // non-empty for Substring(0, 1).
                    if (item.EN_PeriodType > 0)
                    {
                        str1 = item.PeriodQty.ToString("N0") + item.PeriodTypeString.Substring(0, 1);
                    }
                    colIndex++;
                    ExcelUtil.SetCell(sheet, row, rightStyle, str1, colIndex, false, 0, 0, 0, 0, null, 16);
                    colIndex++;
                    // TotalPrice fills the turnover column (13) and TotalCost the reconciliation
                    // column (14). Only TotalCost is added to the sheet total.
                    ExcelUtil.SetCell(sheet, row, amountStyle, item.TotalPrice, colIndex, false, 0, 0, 0, 0, CellType.Numeric, 16);
                    colIndex++;
                    ExcelUtil.SetCell(sheet, row, amountStyle, item.TotalCost, colIndex, false, 0, 0, 0, 0, CellType.Numeric, 16);
                    totalTotalCost += item.TotalCost;
                    colIndex++;
                    str1 = "";
                    // The order number is written only for Selling rows; all others get an empty
                    // cell in that column.
                    if (item.EN_BuyType == Models.Condition.BuyType.Selling)
                    {
                        str1 = item.OrderNum;
                    }
                    ExcelUtil.SetCell(sheet, row, colStyle, str1, colIndex, false, 0, 0, 0, 0, null, 16);
                    colIndex++;
                    ExcelUtil.SetCell(sheet, row, colStyle, item.Memo, colIndex, false, 0, 0, 0, 0, null, 16);
                }
                // The total row goes directly below the last item row.
                rowIndex++;
                sheet.CreateRow(rowIndex);
                row = sheet.GetRow(rowIndex);
                // The total row uses bold styles without borders, unlike the item rows.
                var rightBStyle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 12, -1, true);
                var amountBStyle = ExcelUtil.BodyNumericCellStyle(cellDataFormat, "$#,##0", sheet, true);
                // The label is merged across columns 0 to 13 so the sum in column 14 lines up
                // under the reconciliation column.
                ExcelUtil.SetCell(sheet, row, rightBStyle, "應收帳款總額", 0, true, rowIndex, rowIndex, 0, 13, null, 25);
                ExcelUtil.SetCell(sheet, row, amountBStyle, totalTotalCost, 14, false, 0, 0, 0, 0, CellType.Numeric, 25);
                // Columns 15 and 16 get empty styled cells so the total row covers the same 17
                // columns as the table.
                ExcelUtil.SetCell(sheet, row, rightBStyle, "", 15, false, 0, 0, 0, 0, null, 25);
                ExcelUtil.SetCell(sheet, row, rightBStyle, "", 16, false, 0, 0, 0, 0, null, 25);
            }
        }

        /// <summary>
        /// 運費報表
        /// </summary>
        private async Task SetFreightageSheet(XSSFWorkbook xssfworkbook, Query postBody,
            List<FreightageItem> ltRes, Market market, Store store)
        {
            Debug.AppendLog("==== SetFreightageSheet ====");
            var reportDate = DateTime.MinValue;
            // Same date precedence as the rental sheet: VerifiedMon over EndDateFrom over
            // StartDateFrom, with DateTime.MinValue when none is set.
            if (postBody.StartDateFrom is not null && postBody.StartDateFrom > DateTime.MinValue) reportDate = postBody.StartDateFrom.Value;
            if (postBody.EndDateFrom is not null && postBody.EndDateFrom > DateTime.MinValue) reportDate = postBody.EndDateFrom.Value;
            if (postBody.VerifiedMon is not null && postBody.VerifiedMon > DateTime.MinValue) reportDate = postBody.VerifiedMon.Value;

            // For March 2024 the sheet is named "113.03運費". If the rental sheet is built for the
            // same query, both names share the prefix and differ only in the suffix.
            var fileName = (reportDate.Year - 1911) + "." + reportDate.Month.ToString("00") + "運費";
            var sheet = xssfworkbook.CreateSheet(fileName);
            var cols = new List<ItemsTitle>
            {
                new() { Name = "項目", Width = 35 },
                new() { Name = "座寬", Width = 10 },
                new() { Name = "承租人", Width = 20 },
                new() { Name = "使用人", Width = 20 },
                new() { Name = "門市", Width = 20 },
                new() { Name = "運費區別", Width = 15 },
                new() { Name = "日期", Width = 15 },
                new() { Name = "數量", Width = 10 },
                new() { Name = "金額", Width = 10 },
                new() { Name = "小計金額", Width = 10 },
                new() { Name = "訂單編號", Width = 25 },
            };
            // Same width conversion as the rental sheet: 256 units per character, applied to the
            // 11 columns in cols order.
            for (var i = 0; i < cols.Count; i++) sheet.SetColumnWidth(i, 256 * cols[i].Width);
            var rowIndex = 0;
            rowIndex = await _reportHelperService.SetFixHeader(sheet, rowIndex);
            rowIndex++;

            var cellStyle = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, IndexedColors.White.Index, 14, -1, true);
            sheet.CreateRow(rowIndex);
            var row = sheet.GetRow(rowIndex);
            // Unlike the rental sheet, the title is merged across all 11 columns (0 to cols.Count
            // - 1).
            ExcelUtil.SetCell(sheet, row, cellStyle, reportDate.Month + "月份運費對帳單", 0, true, rowIndex, rowIndex, 0, cols.Count - 1, null, 20);
            // rowIndex is updated by ref here as well, with the market header spanning all 11
            // columns.
            _reportHelperService.SetMarketHeader(sheet, ref rowIndex, cellStyle, market, store, 0, cols.Count - 1);
            rowIndex++;
            var colorIndex = IndexedColors.White.Index;
            var grayColorIndex = IndexedColors.Grey50Percent.Index;
            var borderStyle = BorderStyle.Thin;
            // Same gray, bold, thin-bordered column-title style as the rental sheet.
            cellStyle = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, grayColorIndex, 12, colorIndex, true, borderStyle, borderStyle, borderStyle, borderStyle);
            sheet.CreateRow(rowIndex);
            row = sheet.GetRow(rowIndex);
            for (var i = 0; i < cols.Count; i++)
            {
                ExcelUtil.SetCell(sheet, row, cellStyle, cols[i].Name, i, false, 0, 0, 0, 0, null, 16);
            }
            // With a null or empty list the sheet ends at the column titles and has no total row.
            if (ltRes is not null && ltRes.Count > 0)
            {
                var colStyle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Left, 0, 12, -1, false, borderStyle, borderStyle, borderStyle, borderStyle);
                var cenStyle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Center, 0, 12, -1, false, borderStyle, borderStyle, borderStyle, borderStyle);
                var rightStyle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 12, -1, false, borderStyle, borderStyle, borderStyle, borderStyle);
                var cellDataFormat = xssfworkbook.CreateDataFormat();
                var numberStyle = ExcelUtil.BodyNumericCellStyle(cellDataFormat, "#,##0", sheet, false, borderStyle, borderStyle, borderStyle, borderStyle);
                var amountStyle = ExcelUtil.BodyNumericCellStyle(cellDataFormat, "$#,##0", sheet, false, borderStyle, borderStyle, borderStyle, borderStyle);

                // The total is a decimal that starts at zero, and each item's Freightage is added
                // to it.
                decimal freightageAmount = 0L;
                // Each item becomes one row with cells written left to right in the same order as
                // cols.
                foreach (var item in ltRes.ToList())
                {
                    rowIndex++;
                    sheet.CreateRow(rowIndex);
                    row = sheet.GetRow(rowIndex);
                    var colIndex = 0;
                    ExcelUtil.SetCell(sheet, row, colStyle, item.ProductCode, colIndex, false, 0, 0, 0, 0, null, 16);
                    colIndex++;
                    ExcelUtil.SetCell(sheet, row, colStyle, item.SeatWidthAttrName, colIndex, false, 0, 0, 0, 0, null, 16);
                    colIndex++;
                    ExcelUtil.SetCell(sheet, row, colStyle, item.TenantName, colIndex, false, 0, 0, 0, 0, null, 16);
                    colIndex++;
                    ExcelUtil.SetCell(sheet, row, colStyle, item.DeliveryReceiver, colIndex, false, 0, 0, 0, 0, null, 16);
                    colIndex++;
                    ExcelUtil.SetCell(sheet, row, colStyle, item.OwnerStoreName, colIndex, false, 0, 0, 0, 0, null, 16);
                    colIndex++;
                    ExcelUtil.SetCell(sheet, row, cenStyle, item.FreightageAreaName, colIndex, false, 0, 0, 0, 0, null, 16);
                    colIndex++;
                    // Date is read through .Value with no fallback, so every item must have a
                    // date. The rental sheet writes an empty cell for a missing date instead.
                    ExcelUtil.SetCell(sheet, row, cenStyle, item.Date.Value.ToString("yyyy-MM-dd"), colIndex, false, 0, 0, 0, 0, null, 16);
                    colIndex++;
                    ExcelUtil.SetCell(sheet, row, numberStyle, item.Qty, colIndex, false, 0, 0, 0, 0, CellType.Numeric, 16);
                    colIndex++;
                    // Column 8 holds the unit freight and column 9 the row's freight subtotal.
                    // Only the subtotal is summed.
                    ExcelUtil.SetCell(sheet, row, amountStyle, item.UnitFreightage, colIndex, false, 0, 0, 0, 0, CellType.Numeric, 16);
                    colIndex++;
                    ExcelUtil.SetCell(sheet, row, amountStyle, item.Freightage, colIndex, false, 0, 0, 0, 0, CellType.Numeric, 16);
                    freightageAmount += item.Freightage;
                    colIndex++;
                    ExcelUtil.SetCell(sheet, row, colStyle, item.OrderNum, colIndex, false, 0, 0, 0, 0, null, 16);
                }
                // The total row follows the last item row.
                rowIndex++;
                sheet.CreateRow(rowIndex);
                row = sheet.GetRow(rowIndex);
                var rightBStyle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 12, -1, true);
                var amountBStyle = ExcelUtil.BodyNumericCellStyle(cellDataFormat, "$#,##0", sheet, true);
                // The label is merged over columns 0 to 8, so the sum lands in column 9 under the
                // subtotal column.
                ExcelUtil.SetCell(sheet, row, rightBStyle, "應收帳款總額", 0, true, rowIndex, rowIndex, 0, 8, null, 25);
                ExcelUtil.SetCell(sheet, row, amountBStyle, freightageAmount, 9, false, 0, 0, 0, 0, CellType.Numeric, 25);
                // Column 10 gets an empty styled cell so the total row spans all 11 columns.
                ExcelUtil.SetCell(sheet, row, rightBStyle, "", 10, false, 0, 0, 0, 0, null, 25);
            }
        }
    }
}
