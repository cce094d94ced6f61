/*
 * Builds two NPOI worksheets for a store report, a rental statement and a freight statement, and
 * adds each to the workbook the caller passes in. Both methods choose a report month from the
 * query and name the sheet by the ROC year (Gregorian year minus 1911) and month. They then set
 * column widths and write the fixed header and the market/store header through
 * _reportHelperService, followed by a grey column-title row, one body row per result item and a
 * bold total row. The row cursor rowIdx passes through the helpers, and SetMarketHeader moves it
 * forward by ref. Body styles and the total row are only created for a non-empty list, so a null
 * or empty list gives a sheet with headers only.
 */
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.Export;
using static ZendeVio.Admin.Models.Report;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Interfaces;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Velvevio;
using Store = ZendeVio.Core.Entities.Store;

namespace ZendeVio.Admin.Services;

public partial class StoreReportService : IStoreReportService
{
    /// <summary>
    /// Writes the rental sheet: 17 columns, one row per rental item, then a receivable total built
    /// from each item's TotalCost.
    /// </summary>
    private async Task SetRentalSheet(XSSFWorkbook xssfworkbook, Models.Report.Store.Query postBody,
        List<Models.Report.Store.Result.Rentaltem> ltRes, Market? market, Store? store)
    {
        Debug.AppendLog("==== SetRentalSheet ====", true);

        // Later checks overwrite earlier ones, so VerifiedMon wins over EndDateFrom, which wins
        // over StartDateFrom. For example, a start in March and a verified month of May gives May.
        // If none of the three is set, reportDate stays DateTime.MinValue.
        var reportDate = DateTime.MinValue;
        if (postBody.StartDateFrom != null && postBody.StartDateFrom > DateTime.MinValue)
        {
            reportDate = (DateTime)postBody.StartDateFrom;
        }

        if (postBody.EndDateFrom != null && postBody.EndDateFrom > DateTime.MinValue)
        {
            reportDate = (DateTime)postBody.EndDateFrom;
        }

        if (postBody.VerifiedMon != null && postBody.VerifiedMon > DateTime.MinValue)
        {
            reportDate = (DateTime)postBody.VerifiedMon;
        }

        var nextMonDate = reportDate.AddMonths(1);
        var nextMonNo = nextMonDate.ToString("yyyyMM");

        // Subtracting 1911 gives the ROC year, so March 2024 becomes "113.03" plus the rental
        // suffix. With DateTime.MinValue the name starts with "-1910.01".
        var sheetName = (reportDate.Year - 1911).ToString() + "." + reportDate.Month.ToString("00") + "租賃";
        var sheet = xssfworkbook.CreateSheet(sheetName);

        // Cells in each body row are written in exactly this order, so adding, removing or moving
        // a title means the matching SetCell step in the loop must move too. Indices run 0 to 16.
        List<ItemsTitle> cols = new List<ItemsTitle>
        {
            new ItemsTitle { Name = "項目", Width = 35 },
            new ItemsTitle { Name = "座寬", Width = 10 },
            new ItemsTitle { Name = "產編", Width = 20 },
            new ItemsTitle { Name = "類型", Width = 20 },
            new ItemsTitle { Name = "承租人", Width = 20 },
            new ItemsTitle { Name = "使用人", Width = 20 },
            new ItemsTitle { Name = "門市", Width = 20 },
            new ItemsTitle { Name = "起租日期", Width = 15 },
            new ItemsTitle { Name = "計租(起)", Width = 15 },
            new ItemsTitle { Name = "計租(尾)", Width = 15 },
            new ItemsTitle { Name = "租賃狀態", Width = 15 },
            new ItemsTitle { Name = "數量", Width = 10 },
            new ItemsTitle { Name = "租借期數", Width = 10 },
            new ItemsTitle { Name = "營業額", Width = 10 },
            new ItemsTitle { Name = "對帳金額", Width = 10 },
            new ItemsTitle { Name = "訂單編號", Width = 25 },
            new ItemsTitle { Name = "備註", Width = 30 }
        };

        for (var i = 0; i < cols.Count; i++)
        {
            // NPOI column width is in 1/256 of a character, so Width is a character count. For
            // example, 35 becomes 8960 units.
            sheet.SetColumnWidth(i, 256 * cols[i].Width);
        }

        var rowIdx = 0;
        // SetFixHeader returns the index of its last row, and the increment moves the cursor to
        // the first free row.
        rowIdx = await _reportHelperService.SetFixHeader(sheet, rowIdx);
        rowIdx++;

        var xssfCellHeader = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center,
            IndexedColors.White.Index, 14, -1, true, BorderStyle.None, BorderStyle.None,
            BorderStyle.None, BorderStyle.None, VerticalAlignment.Distributed);

        sheet.CreateRow(rowIdx);
        var row = sheet.GetRow(rowIdx);
        // The title is merged across columns 0 to cols.Count - 3, which is 0 to 14. That spans 15
        // of the 17 columns.
        ExcelUtil.SetCell(sheet, row, xssfCellHeader, reportDate.Month.ToString() + "月份租賃對帳單", 0, true, rowIdx,
            rowIdx, 0, (cols.Count - 3), null, 20);

        // rowIdx is passed by ref, so it points at the helper's last row afterwards. The increment
        // below puts the column titles on the next row.
        _reportHelperService.SetMarketHeader(sheet, ref rowIdx, xssfCellHeader, market, store, 0, (cols.Count - 3));

        rowIdx++;
        var headerFont = IndexedColors.White.Index;
        var headerBackground = IndexedColors.Grey50Percent.Index;
        var headerBorderColor = BorderStyle.Thin;
        // The same variable is reused for a new style: grey background, white font index and thin
        // borders on all sides. The title above keeps the earlier style object.
        xssfCellHeader = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center,
            headerBackground, 12, headerFont, true, headerBorderColor, headerBorderColor,
            headerBorderColor, headerBorderColor, VerticalAlignment.Distributed);

        sheet.CreateRow(rowIdx);
        row = sheet.GetRow(rowIdx);
        for (int i = 0; i < cols.Count; i++)
        {
            ExcelUtil.SetCell(sheet, row, xssfCellHeader, cols[i].Name, i, false, 0, 0, 0, 0, null, 16);
        }

        // With a null or empty list the method stops after the column titles, and no total row is
        // written.
        if (ltRes != null && ltRes.Count > 0)
        {
            var xssfCellBody_L = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Left, 0, 12,
                -1, false, headerBorderColor, headerBorderColor, headerBorderColor, headerBorderColor);

            var xssfCellBody_C = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Center, 0, 12,
                -1, false, headerBorderColor, headerBorderColor, headerBorderColor, headerBorderColor);

            var xssfCellBody_R = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 12,
                -1, false, headerBorderColor, headerBorderColor, headerBorderColor, headerBorderColor);

            // One data format object serves both numeric styles: "#,##0" adds thousands separators
            // and "$#,##0" adds a currency sign.
            var df = xssfworkbook.CreateDataFormat();
            var xssfCellBodyNum = ExcelUtil.BodyNumericCellStyle(df, "#,##0", sheet, false,
                headerBorderColor, headerBorderColor, headerBorderColor, headerBorderColor);

            var xssfCellBodyAmount = ExcelUtil.BodyNumericCellStyle(df, "$#,##0", sheet, false,
                headerBorderColor, headerBorderColor, headerBorderColor, headerBorderColor);

            // Sum of the reconciliation column, written in the total row after the loop.
            int totalCost = 0;
            foreach (var orderItem in ltRes)
            {
                rowIdx++;
                sheet.CreateRow(rowIdx);
                row = sheet.GetRow(rowIdx);

                var cellIndex = 0;
                ExcelUtil.SetCell(sheet, row, xssfCellBody_L, orderItem.ProductCode, cellIndex, false, 0, 0, 0, 0, null,
                    16);

                cellIndex++;
                ExcelUtil.SetCell(sheet, row, xssfCellBody_L, orderItem.SeatWidthAttrName, cellIndex, false, 0, 0, 0, 0,
                    null, 16);

                cellIndex++;
                // Several property numbers in one cell, separated by commas. An empty collection
                // gives an empty cell.
                ExcelUtil.SetCell(sheet, row, xssfCellBody_L,
                    string.Join(",", orderItem.StockPropertyNos), cellIndex, false, 0, 0, 0, 0, null, 16);

                // The type column is left blank for buy types 100 and 150. Every other type shows
                // BuyTypeString.
                var buyType = "";
                if (orderItem.EN_BuyType != 100 &&
                    orderItem.EN_BuyType != 150)
                {
                    buyType = orderItem.BuyTypeString;
                }

                cellIndex++;
                ExcelUtil.SetCell(sheet, row, xssfCellBody_C, buyType, cellIndex, false, 0, 0, 0, 0, null, 16);

                cellIndex++;
                ExcelUtil.SetCell(sheet, row, xssfCellBody_L, orderItem.TenantName, cellIndex, false, 0, 0, 0, 0, null,
                    16);

                cellIndex++;
                ExcelUtil.SetCell(sheet, row, xssfCellBody_L, orderItem.DeliveryReceiver, cellIndex, false, 0, 0, 0, 0,
                    null, 16);

                cellIndex++;
                ExcelUtil.SetCell(sheet, row, xssfCellBody_L, orderItem.OwnerStoreName, cellIndex, false, 0, 0, 0, 0,
                    null, 16);

                // Buy type 200 always shows "*". Any other type shows the first date, or a blank
                // cell when FirstDate is null.
                string firstDate = "*";
                if (orderItem.EN_BuyType != 200)
                {
                    firstDate = orderItem.FirstDate != null ? ((DateTime)orderItem.FirstDate).ToString("yyyy-MM-dd") : "";
                }

                cellIndex++;
                ExcelUtil.SetCell(sheet, row, xssfCellBody_C, firstDate, cellIndex, false, 0, 0, 0, 0, null, 16);

                // Billing start and end dates are shown only for buy types 100, 300 and 150. Other
                // types get "*", and a null date gives a blank cell.
                string startDate = "*";
                string endDate = "*";
                if (orderItem.EN_BuyType == 100 ||
                    orderItem.EN_BuyType == 300 ||
                    orderItem.EN_BuyType == 150)
                {
                    startDate = orderItem.StartDate != null ? ((DateTime)orderItem.StartDate).ToString("yyyy-MM-dd") : "";
                    endDate = orderItem.EndDate != null ? ((DateTime)orderItem.EndDate).ToString("yyyy-MM-dd") : "";
                }

                cellIndex++;
                ExcelUtil.SetCell(sheet, row, xssfCellBody_C, startDate, cellIndex, false, 0, 0, 0, 0, null, 16);

                cellIndex++;
                ExcelUtil.SetCell(sheet, row, xssfCellBody_C, endDate, cellIndex, false, 0, 0, 0, 0, null, 16);

                cellIndex++;
                ExcelUtil.SetCell(sheet, row, xssfCellBody_C, orderItem.StatusString, cellIndex, false, 0, 0, 0, 0, null, 16);

                cellIndex++;
                ExcelUtil.SetCell(sheet, row, xssfCellBodyNum, orderItem.Qty, cellIndex, false, 0, 0, 0, 0,
                    CellType.Numeric, 16);

                // Blank unless EN_PeriodType is positive. Otherwise it is the grouped count plus
                // the first character of PeriodTypeString, so PeriodQty 12 with a type string
                // starting "月" gives "12月". A positive type therefore needs a non-empty
                // PeriodTypeString.
                var periodValue = "";
                if (orderItem.EN_PeriodType > 0)
                {
                    periodValue = orderItem.PeriodQty.ToString("N0") +
                                  orderItem.PeriodTypeString.Substring(0, 1);
                }

                cellIndex++;
                ExcelUtil.SetCell(sheet, row, xssfCellBody_R, periodValue, cellIndex, false, 0, 0, 0, 0, null,
                    16);

                cellIndex++;
                // TotalPrice goes in the revenue column (index 13) and TotalCost in the
                // reconciliation column (index 14). Only TotalCost adds to the sheet total.
                ExcelUtil.SetCell(sheet, row, xssfCellBodyAmount, orderItem.TotalPrice, cellIndex, false, 0, 0, 0, 0,
                    CellType.Numeric, 16);

                cellIndex++;
                ExcelUtil.SetCell(sheet, row, xssfCellBodyAmount, orderItem.TotalCost, cellIndex, false, 0, 0, 0, 0,
                    CellType.Numeric, 16);
                totalCost += orderItem.TotalCost;

                cellIndex++;
                string orderNum = "";
                // Only buy type 100 shows its order number; every other type leaves the cell
                // blank.
                if (orderItem.EN_BuyType == 100)
                {
                    orderNum = orderItem.OrderNum;
                }

                ExcelUtil.SetCell(sheet, row, xssfCellBody_L, orderNum, cellIndex, false, 0, 0, 0, 0, null, 16);

                cellIndex++;
                ExcelUtil.SetCell(sheet, row, xssfCellBody_L, orderItem.Memo, cellIndex, false, 0, 0, 0, 0,
                    null, 16);
            }

            // The total row has its label merged over columns 0–13 and the sum in column 14,
            // directly under the reconciliation column. Styled blank cells in 15 and 16 let the
            // row span all 17 columns.
            rowIdx++;
            sheet.CreateRow(rowIdx);
            row = sheet.GetRow(rowIdx);
            var xssFSumCellTitle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 12,
                -1, true, BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None);
            var xssFSumCellValue = ExcelUtil.BodyNumericCellStyle(df, "$#,##0", sheet, true,
                BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None);
            ExcelUtil.SetCell(sheet, row, xssFSumCellTitle, "應收帳款總額", 0, true, rowIdx, rowIdx, 0, 13, null, 25);
            ExcelUtil.SetCell(sheet, row, xssFSumCellValue, totalCost, 14, false, 0, 0, 0, 0, CellType.Numeric,
                25);
            ExcelUtil.SetCell(sheet, row, xssFSumCellTitle, "", 15, false, 0, 0, 0, 0, null, 25);
            ExcelUtil.SetCell(sheet, row, xssFSumCellTitle, "", 16, false, 0, 0, 0, 0, null, 25);
        }
    }

    /// <summary>
    /// Writes the freight sheet in the same order as the rental sheet, with 11 columns and no rules
    /// per buy type. Its total is the sum of each item's Freightage.
    /// </summary>
    private async Task SetFreightageSheet(XSSFWorkbook xssfworkbook, Models.Report.Store.Query postBody,
        List<Models.Report.Store.Result.FreightageItem> ltRes, Market? market, Store? store)
    {
        Debug.AppendLog("==== SetFreightageSheet ====", true);

        // Same precedence as in the rental sheet: VerifiedMon overrides EndDateFrom, which
        // overrides StartDateFrom, and DateTime.MinValue is kept when none is set.
        var reportDate = DateTime.MinValue;
        if (postBody.StartDateFrom != null && postBody.StartDateFrom > DateTime.MinValue)
        {
            reportDate = (DateTime)postBody.StartDateFrom;
        }

        if (postBody.EndDateFrom != null && postBody.EndDateFrom > DateTime.MinValue)
        {
            reportDate = (DateTime)postBody.EndDateFrom;
        }

        if (postBody.VerifiedMon != null && postBody.VerifiedMon > DateTime.MinValue)
        {
            reportDate = (DateTime)postBody.VerifiedMon;
        }

        // Same ROC naming with the freight suffix, so March 2024 gives "113.03" plus the freight
        // suffix.
        var sheetName = (reportDate.Year - 1911) + "." + reportDate.Month.ToString("00") + "運費";
        var sheet = xssfworkbook.CreateSheet(sheetName);

        // Body cells follow this order, indices 0 to 10. The subtotal column is index 9, which the
        // total row below depends on.
        List<ItemsTitle> cols = new List<ItemsTitle>
        {
            new ItemsTitle { Name = "項目", Width = 35 },
            new ItemsTitle { Name = "座寬", Width = 10 },
            new ItemsTitle { Name = "承租人", Width = 20 },
            new ItemsTitle { Name = "使用人", Width = 20 },
            new ItemsTitle { Name = "門市", Width = 20 },
            new ItemsTitle { Name = "運費區別", Width = 15 },
            new ItemsTitle { Name = "日期", Width = 15 },
            new ItemsTitle { Name = "數量", Width = 10 },
            new ItemsTitle { Name = "金額", Width = 10 },
            new ItemsTitle { Name = "小計金額", Width = 10 },
            new ItemsTitle { Name = "訂單編號", Width = 25 }
        };

        for (var i = 0; i < cols.Count; i++)
        {
            sheet.SetColumnWidth(i, 256 * cols[i].Width);
        }

        var rowIdx = 0;
        rowIdx = await _reportHelperService.SetFixHeader(sheet, rowIdx);
        rowIdx++;

        var xssfCellHeader = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center,
            IndexedColors.White.Index, 14, -1, true, BorderStyle.None, BorderStyle.None,
            BorderStyle.None, BorderStyle.None, VerticalAlignment.Distributed);

        sheet.CreateRow(rowIdx);
        var row = sheet.GetRow(rowIdx);
        // Unlike the rental sheet, the title and market header are merged across every column, 0
        // to cols.Count - 1, which is 0 to 10.
        ExcelUtil.SetCell(sheet, row, xssfCellHeader, reportDate.Month.ToString() + "月份運費對帳單", 0, true, rowIdx,
            rowIdx, 0, cols.Count - 1, null, 20);

        _reportHelperService.SetMarketHeader(sheet, ref rowIdx, xssfCellHeader, market, store, 0, cols.Count - 1);

        // Moves past the last market-header row so the column titles do not overwrite it.
        rowIdx++;
        var headerFont = IndexedColors.White.Index;
        var headerBackground = IndexedColors.Grey50Percent.Index;
        var headerBorderColor = BorderStyle.Thin;
        xssfCellHeader = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center,
            headerBackground, 12, headerFont, true, headerBorderColor, headerBorderColor,
            headerBorderColor, headerBorderColor, VerticalAlignment.Distributed);

        sheet.CreateRow(rowIdx);
        row = sheet.GetRow(rowIdx);
        for (int i = 0; i < cols.Count; i++)
        {
            ExcelUtil.SetCell(sheet, row, xssfCellHeader, cols[i].Name, i, false, 0, 0, 0, 0, null, 16);
        }

        // A null or empty list leaves a sheet with headers and column titles only.
        if (ltRes != null && ltRes.Count > 0)
        {
            var xssfCellBody_L = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Left, 0, 12,
                -1, false, headerBorderColor, headerBorderColor, headerBorderColor, headerBorderColor);

            var xssfCellBody_C = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Center, 0, 12,
                -1, false, headerBorderColor, headerBorderColor, headerBorderColor, headerBorderColor);

            var xssfCellBody_R = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 12,
                -1, false, headerBorderColor, headerBorderColor, headerBorderColor, headerBorderColor);

            var df = xssfworkbook.CreateDataFormat();
            var xssfCellBodyNum = ExcelUtil.BodyNumericCellStyle(df, "#,##0", sheet, false,
                headerBorderColor, headerBorderColor, headerBorderColor, headerBorderColor);

            var xssfCellBodyAmount = ExcelUtil.BodyNumericCellStyle(df, "$#,##0", sheet, false,
                headerBorderColor, headerBorderColor, headerBorderColor, headerBorderColor);

            // Kept as decimal because it adds up each item's Freightage.
            decimal totalFreightage = 0;
            // Loops over a copy of the list made by ToList.
            foreach (var orderItem in ltRes.ToList())
            {
                rowIdx++;
                sheet.CreateRow(rowIdx);
                row = sheet.GetRow(rowIdx);

                var cellIndex = 0;
                ExcelUtil.SetCell(sheet, row, xssfCellBody_L, orderItem.ProductCode, cellIndex, false, 0, 0, 0, 0, null,
                    16);

                cellIndex++;
                ExcelUtil.SetCell(sheet, row, xssfCellBody_L, orderItem.SeatWidthAttrName, cellIndex, false, 0, 0, 0, 0,
                    null, 16);

                cellIndex++;
                ExcelUtil.SetCell(sheet, row, xssfCellBody_L, orderItem.TenantName, cellIndex, false, 0, 0, 0, 0, null,
                    16);

                cellIndex++;
                ExcelUtil.SetCell(sheet, row, xssfCellBody_L, orderItem.DeliveryReceiver, cellIndex, false, 0, 0, 0, 0,
                    null, 16);

                cellIndex++;
                ExcelUtil.SetCell(sheet, row, xssfCellBody_L, orderItem.OwnerStoreName, cellIndex, false, 0, 0, 0, 0,
                    null, 16);

                cellIndex++;
                ExcelUtil.SetCell(sheet, row, xssfCellBody_C, orderItem.FreightageAreaName, cellIndex, false, 0, 0, 0,
                    0, null, 16);

                cellIndex++;
                // Date is cast straight to DateTime, so every item needs a non-null Date; a null
                // value throws InvalidOperationException.
                ExcelUtil.SetCell(sheet, row, xssfCellBody_C, ((DateTime)orderItem.Date).ToString("yyyy-MM-dd"),
                    cellIndex, false, 0, 0, 0, 0, null, 16);

                cellIndex++;
                ExcelUtil.SetCell(sheet, row, xssfCellBodyNum, orderItem.Qty, cellIndex, false, 0, 0, 0, 0,
                    CellType.Numeric, 16);

                cellIndex++;
                // Unit freight goes in the amount column (index 8) and the line subtotal in index
                // 9. Only the subtotal is added to the total.
                ExcelUtil.SetCell(sheet, row, xssfCellBodyAmount, orderItem.UnitFreightage, cellIndex, false, 0, 0, 0,
                    0, CellType.Numeric, 16);

                cellIndex++;
                ExcelUtil.SetCell(sheet, row, xssfCellBodyAmount, orderItem.Freightage, cellIndex, false, 0, 0, 0, 0,
                    CellType.Numeric, 16);
                totalFreightage += orderItem.Freightage;

                cellIndex++;
                ExcelUtil.SetCell(sheet, row, xssfCellBody_L, orderItem.OrderNum, cellIndex, false, 0, 0, 0, 0, null,
                    16);
            }

            // The total row must come after the loop so that totalFreightage includes every item.
            rowIdx++;
            sheet.CreateRow(rowIdx);
            row = sheet.GetRow(rowIdx);
            var xssFSumCellTitle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 12,
                -1, true, BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None);
            var xssFSumCellValue = ExcelUtil.BodyNumericCellStyle(df, "$#,##0", sheet, true,
                BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None);

            // The label is merged over columns 0–8 and the sum goes in column 9, under the
            // subtotal column. A blank styled cell in column 10 finishes the row across all 11
            // columns.
            ExcelUtil.SetCell(sheet, row, xssFSumCellTitle, "應收帳款總額", 0, true, rowIdx, rowIdx, 0, 8, null, 25);
            ExcelUtil.SetCell(sheet, row, xssFSumCellValue, totalFreightage, 9, false, 0, 0, 0, 0, CellType.Numeric, 25);
            ExcelUtil.SetCell(sheet, row, xssFSumCellTitle, "", 10, false, 0, 0, 0, 0, null, 25);
        }
    }
}
