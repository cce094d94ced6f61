/*
 * Builds two sheets of an operating revenue export inside an NPOI XSSF workbook supplied by the
 * caller: a per-line detail sheet and a per-month summary sheet. Each method creates its own sheet
 * and sets column widths from a list of header titles. It then writes a styled header row, one row
 * per result item, and finally a totals row computed with LINQ Sum over the same list. Body cells
 * take their column from a counter that advances in step with the title list, while the totals
 * rows use fixed column indexes, so both must change together. Neither method touches anything
 * beyond the workbook and arguments passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace ZendeVio.Admin.Services
{
    public partial class ReportService
    {
        #region 詳細
        /// <summary>
        /// Fills a new detail sheet laid out as follows: row 0 holds the month range from postBody
        /// merged over columns 0 to 2, and row 1 holds the 25 column titles. Rows 2 onward hold one
        /// row per item of ltRes in list order, and the row after the last item holds the totals.
        /// NPOI's CreateSheet throws if the workbook already has a sheet with this name, so this
        /// method can run only once per workbook.
        /// </summary>
        private void SetOperatingRentalSheet (XSSFWorkbook xssfworkbook, 
                                              Models.Report.Operating.Query postBody, 
                                              List<Models.Report.Operating.Resultltem> ltRes) {
            Velvevio.Debug.AppendLog("==== SetOperatingRentalSheet ====");

            string sheetName = "明細";
            ISheet sheet = xssfworkbook.CreateSheet(sheetName);

            // The order of this list fixes both the body column order below and the footer's
            // hard-coded indexes: 租金 is index 14 and 加購 is index 18, and the totals row addresses
            // these directly.
            var itemsTitle = new List<Models.Export.ItemsTitle> { 
                    new Models.Export.ItemsTitle { Name = "#", Width = 8 },
                    new Models.Export.ItemsTitle { Name = "對帳月份", Width = 15 },
                    new Models.Export.ItemsTitle { Name = "來源", Width = 15 },
                    new Models.Export.ItemsTitle { Name = "來源門市", Width = 20 },
                    new Models.Export.ItemsTitle { Name = "承租人", Width = 20 },
                    new Models.Export.ItemsTitle { Name = "使用人", Width = 20 },
                    new Models.Export.ItemsTitle { Name = "項目", Width = 35 },
                    new Models.Export.ItemsTitle { Name = "座寬", Width = 10 },
                    new Models.Export.ItemsTitle { Name = "類型", Width = 15 },
                    new Models.Export.ItemsTitle { Name = "起租日", Width = 15 },
                    new Models.Export.ItemsTitle { Name = "退租日", Width = 15 },
                    new Models.Export.ItemsTitle { Name = "租賃狀態", Width = 15 },
                    new Models.Export.ItemsTitle { Name = "數量", Width = 10 },
                    new Models.Export.ItemsTitle { Name = "租借期數", Width = 10 },
                    new Models.Export.ItemsTitle { Name = "租金", Width = 10 },
                    new Models.Export.ItemsTitle { Name = "營收", Width = 10 },
                    new Models.Export.ItemsTitle { Name = "運費", Width = 10 },
                    new Models.Export.ItemsTitle { Name = "維修費", Width = 10 },
                    new Models.Export.ItemsTitle { Name = "加購", Width = 10 },
                    new Models.Export.ItemsTitle { Name = "出貨方式", Width = 20 },
                    new Models.Export.ItemsTitle { Name = "付款方式", Width = 15 },
                    new Models.Export.ItemsTitle { Name = "付款狀態", Width = 15 },
                    new Models.Export.ItemsTitle { Name = "付款日期", Width = 15 },
                    new Models.Export.ItemsTitle { Name = "訂單編號", Width = 25 },
                    new Models.Export.ItemsTitle { Name = "來源", Width = 15 }
            };

            for (int i = 0; i < itemsTitle.Count; i++)
            {
                // SetColumnWidth takes units of 1/256 of a character width, so a Width of 15
                // becomes 3840, roughly fifteen characters.
                sheet.SetColumnWidth(i, 256 * itemsTitle[i].Width);
            }
                        
            //===================================

            int lastRowNo = 0;
            //=====================
            XSSFCellStyle cellStyle = Velvevio.ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Left, IndexedColors.White.Index, 12,                                                                    -1, false);
            // NPOI's GetRow returns null for a row that was never created, so every row here is
            // created first and then fetched before SetCell writes into it.
            sheet.CreateRow(lastRowNo);
            IRow rowInstance = sheet.GetRow(lastRowNo);
            // Title cell merged across columns 0 to 2 of row 0, showing StartMonth and EndMonth in
            // yyyy/MM form joined by " ~ ".
            Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyle, "營收月份：" + postBody.StartMonth.ToString("yyyy/MM") + " ~ " + postBody.EndMonth.ToString("yyyy/MM"),
                                      cellIndex: 0, withMerged: true, firstRow: lastRowNo, lastRow: lastRowNo, firstCol: 0, lastCol: 2, cellType: null, rowHeight: 16);

            // Moves to row 1 so the header row sits directly under the title.
            lastRowNo++;
            //=====================
            short fontColor = IndexedColors.White.Index;
            short backColor = IndexedColors.Grey50Percent.Index;
            BorderStyle border = BorderStyle.Thin;
            // Header style: centered, grey background, white font, thin borders on all four sides;
            // one style object is shared by every header cell.
            cellStyle = Velvevio.ExcelUtil.HeaderCellStyle(sheet,
                       HorizontalAlignment.Center, backColor, 12, fontColor, true,
                       border, border, border, border);

            sheet.CreateRow(lastRowNo);
            rowInstance = sheet.GetRow(lastRowNo);
            for (int i = 0; i < itemsTitle.Count; i++)
            {
                Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyle, itemsTitle[i].Name, i);
            }

            // The body and totals row are written only when there are results; a null or empty
            // list leaves the sheet with just the title and header rows.
            if (ltRes != null && ltRes.Count > 0) {
                // Body styles are built once, before the loop, and shared by every data row.
                // Center is used for the ordinal, dates and status, left for text, right for the
                // period text, and a "#,##0" numeric style for quantity and amounts.
                XSSFCellStyle cellStyleCenter = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Center,
                                                                            0, 12, -1, false, border, border, border, border);
                XSSFCellStyle cellStyleLeft = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Left,
                                                                            0, 12, -1, false, border, border, border, border);
                XSSFCellStyle cellStyleRight = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right,
                                                                            0, 12, -1, false, border, border, border, border);
                IDataFormat dataFomat = xssfworkbook.CreateDataFormat();
                XSSFCellStyle cellStyleRightWithFotmat = Velvevio.ExcelUtil.BodyNumericCellStyle(dataFomat, "#,##0", sheet,
                                                                            false, border, border, border, border);
                for (int i = 0; i < ltRes.Count; i++) {
                    var item = ltRes[i];
                    // lastRowNo is incremented before each row is created, so the first item lands
                    // on row 2 and, after the loop, lastRowNo points at the last data row.
                    lastRowNo++;
                    sheet.CreateRow(lastRowNo);

                    rowInstance = sheet.GetRow(lastRowNo);
                    int colIndex = 0;
                    // Column 0 is a 1-based ordinal, i+1, not a value from the item. Each SetCell
                    // is followed by colIndex++, so the order of these calls must match
                    // itemsTitle.
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleCenter, (i+1), colIndex);colIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleLeft, item.RevenueMonth, colIndex);colIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleLeft, item.SourceString, colIndex);colIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleLeft, item.OwnerStoreShortName, colIndex);colIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleLeft, item.TenantName, colIndex);colIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleLeft, item.DeliveryReceiver, colIndex);colIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleLeft, item.ProductCode, colIndex);colIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleLeft, item.SeatWidthAttrName, colIndex);colIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleLeft, item.BuyTypeString, colIndex);colIndex++;
                    // Both dates default to "*", which marks a date that does not apply to this
                    // buy type; an applicable type with a null date shows an empty string instead.
                    string startDateString = "*";
                    string endDate = "*";
                    // Every buy type except 加購 shows its start date.
                    if(item.EN_BuyType != (int)Core.Enums.OrderDetail.BuyType.加購) {
                        startDateString = item.StartDate == null ? "" : ((DateTime)item.StartDate).ToString("yyyy-MM-dd");
                    }
                    // Only these three rental buy types show an end date; every other type, 加購
                    // included, keeps "*". A 加購 line therefore shows "*" in both date columns.
                    if(item.EN_BuyType == (int)Core.Enums.OrderDetail.BuyType.租借_主產品 || item.EN_BuyType == (int)Core.Enums.OrderDetail.BuyType.租借_組合品 || item.EN_BuyType == (int)Core.Enums.OrderDetail.BuyType.加租_配件耗材) {
                        endDate = item.EndDate == null ? "" : ((DateTime)item.EndDate).ToString("yyyy-MM-dd");
                    }
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleCenter, startDateString, colIndex);colIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleCenter, endDate, colIndex);colIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleCenter, item.StatusString, colIndex);colIndex++;

                    // A quantity of zero or less is shown as "--" instead of a number.
                    string qtyString = item.Qty > 0 ? item.Qty.ToString() : "--";
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleRightWithFotmat, qtyString, colIndex, cellType: CellType.Numeric);colIndex++;
                    // qtyString is reused for the period column and stays empty when EN_PeriodType
                    // is zero or negative.
                    qtyString = "";
                    if(item.EN_PeriodType > 0) {
                        // Period text is PeriodQty formatted with N0 (no decimals, group
                        // separators from the current culture) followed by the first character of
                        // PeriodTypeString; a PeriodQty of 12 becomes "12" plus that character.
                        qtyString = item.PeriodQty.ToString("N0") + item.PeriodTypeString.Substring(0,1);
                    }
                    
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleRight, qtyString, colIndex);colIndex++;
                    // Column 14 receives TotalPrice and column 15 receives TotalRent; the footer
                    // sums these same two properties at the same two indexes.
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleRightWithFotmat, item.TotalPrice, colIndex, cellType: CellType.Numeric);colIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleRightWithFotmat, item.TotalRent, colIndex, cellType: CellType.Numeric);colIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleRightWithFotmat, item.TotalFreightage, colIndex, cellType: CellType.Numeric);colIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleRightWithFotmat, item.RepaireFee, colIndex, cellType: CellType.Numeric);colIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleRightWithFotmat, item.TotalPurchase, colIndex, cellType: CellType.Numeric);colIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleLeft, item.ShippingMethodString, colIndex);colIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleLeft, item.PayMethodString, colIndex);colIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleLeft, item.PaymentStatusString, colIndex);colIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleLeft, item.PaymentDatetime == null ? "" : ((DateTime)item.PaymentDatetime).ToString("yyyy-MM-dd"), colIndex);colIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleLeft, item.OrderNum, colIndex);colIndex++;
                    // The last column repeats SourceString, the same value written to column 2.
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleLeft, item.SourceString, colIndex);colIndex++;
                }

                // The totals row goes immediately under the last data row.
                lastRowNo++;
                sheet.CreateRow(lastRowNo);
                rowInstance = sheet.GetRow(lastRowNo);
                //------------------
                cellStyleRight = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right,
                                                                             0, 12, -1, true, BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None);
                cellStyleRightWithFotmat = Velvevio.ExcelUtil.BodyNumericCellStyle(dataFomat, "$#,##0", sheet, true, BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None);
                // The label is merged across columns 0 to 13 so that the sums start exactly under
                // column 14. The trailing 25 sits in the position the title-row call filled with
                // rowHeight.
                Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleRight, "合計", cellIndex: 0, withMerged: true,
                                      firstRow: lastRowNo, lastRow: lastRowNo, firstCol: 0, lastCol: 13, cellType: null, 25);
                // Each sum runs over the whole ltRes list, so it totals the column above it; two
                // items with TotalPrice 100 and 250 give $350 in column 14.
                Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleRightWithFotmat, ltRes.Sum(o => o.TotalPrice), cellIndex: 14, withMerged: false,
                                     firstRow: 0, lastRow: 0, firstCol: 0, lastCol: 0, cellType: CellType.Numeric, 25);

                Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleRightWithFotmat, ltRes.Sum(o => o.TotalRent), cellIndex: 15, withMerged: false,
                                     firstRow: 0, lastRow: 0, firstCol: 0, lastCol: 0, cellType: CellType.Numeric, 25);

                Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleRightWithFotmat, ltRes.Sum(o => o.TotalFreightage), cellIndex: 16, withMerged: false,
                                     firstRow: 0, lastRow: 0, firstCol: 0, lastCol: 0, cellType: CellType.Numeric, 25);

                Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleRightWithFotmat, ltRes.Sum(o => o.RepaireFee), cellIndex: 17, withMerged: false,
                                     firstRow: 0, lastRow: 0, firstCol: 0, lastCol: 0, cellType: CellType.Numeric, 25);

                Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleRightWithFotmat, ltRes.Sum(o => o.TotalPurchase), cellIndex: 18, withMerged: false,
                                     firstRow: 0, lastRow: 0, firstCol: 0, lastCol: 0, cellType: CellType.Numeric, 25);

                // An empty merged cell across columns 19 to 23 closes the totals row after the
                // amount columns.
                Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleRight, "", cellIndex: 19, withMerged: true,
                                      firstRow: lastRowNo, lastRow: lastRowNo, firstCol: 19, lastCol: 23, cellType: null, 25);
            }
        }
        #endregion

        #region 統計
        /// <summary>
        /// Fills a new monthly summary sheet. Row 0 holds the header, rows 1 onward hold one row
        /// per SummaryItem (month label, four amounts and their row total), and a totals row
        /// follows the last item. There is no title row here, so data starts one row higher than on
        /// the detail sheet. A null or empty list leaves only the header.
        /// </summary>
        private void SetOperatingSummarySheet (XSSFWorkbook xssfworkbook,
                                              Models.Report.Operating.Query postBody,
                                              List<Models.Report.Operating.SummaryItem> ltRes) {
            Velvevio.Debug.AppendLog("==== SetOperatingSummarySheet ====");

            string sheetName = "月統計";
            ISheet sheet = xssfworkbook.CreateSheet(sheetName);

            // Index order is month 0, the four amounts 1 to 4, and 合計 5; the footer below writes
            // to exactly these indexes.
            var itemsTitle = new List<Models.Export.ItemsTitle> {
                    new Models.Export.ItemsTitle { Name = "營收月份", Width = 15 },
                    new Models.Export.ItemsTitle { Name = "營收", Width = 10 },
                    new Models.Export.ItemsTitle { Name = "運費", Width = 10 },
                    new Models.Export.ItemsTitle { Name = "維修費", Width = 10 },
                    new Models.Export.ItemsTitle { Name = "加購", Width = 10 },
                    new Models.Export.ItemsTitle { Name = "合計", Width = 10 }
            };

            // Same 1/256-character width units as the detail sheet.
            for (int i = 0; i < itemsTitle.Count; i++) {
                sheet.SetColumnWidth(i, 256 * itemsTitle[i].Width);
            }

            //===================================

            //=====================
            int lastRowNo = 0;
            short fontColor = IndexedColors.White.Index;
            short backColor = IndexedColors.Grey50Percent.Index;
            BorderStyle border = BorderStyle.Thin;
            var cellStyle = Velvevio.ExcelUtil.HeaderCellStyle(sheet,
                       HorizontalAlignment.Center, backColor, 12, fontColor, true,
                       border, border, border, border);

            // Created and then fetched, since GetRow returns null for a row that does not exist
            // yet.
            sheet.CreateRow(lastRowNo);
            IRow rowInstance = sheet.GetRow(lastRowNo);
            for (int i = 0; i < itemsTitle.Count; i++) {
                Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyle, itemsTitle[i].Name, i);
            }

            // Without results no body or totals row is written.
            if (ltRes != null && ltRes.Count > 0) {
                var cellStyleCenter = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Center,
                                                                            0, 12, -1, false, border, border, border, border);
                var cellStyleLeft = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Left,
                                                                            0, 12, -1, false, border, border, border, border);
                var cellStyleRight = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right,
                                                                            0, 12, -1, false, border, border, border, border);
                IDataFormat dataFomat = xssfworkbook.CreateDataFormat();
                var cellStyleRightWithFotmat = Velvevio.ExcelUtil.BodyNumericCellStyle(dataFomat, "#,##0", sheet,
                                                                            false, border, border, border, border);
                for (int i = 0; i < ltRes.Count; i++) {
                    var item = ltRes[i];
                    // The first item lands on row 1, directly under the header.
                    lastRowNo++;
                    sheet.CreateRow(lastRowNo);

                    rowInstance = sheet.GetRow(lastRowNo);
                    int colIndex = 0;
                    // yymm is written as the item supplies it, centered.
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleCenter, item.yymm, colIndex); colIndex++;

                    // The 營收 column receives TotalRent, the same property the detail sheet writes
                    // to its 營收 column at index 15.
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleRightWithFotmat, item.TotalRent, colIndex, cellType: CellType.Numeric); colIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleRightWithFotmat, item.TotalFreightage, colIndex, cellType: CellType.Numeric); colIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleRightWithFotmat, item.TotalRepaireFee, colIndex, cellType: CellType.Numeric); colIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleRightWithFotmat, item.TotalPurchase, colIndex, cellType: CellType.Numeric); colIndex++;
                    // The row total adds the four amounts: rent 1000, freight 200, repair 50 and
                    // purchase 0 give 1250.
                    Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleRightWithFotmat, item.TotalRent +  item.TotalFreightage + item.TotalRepaireFee + item.TotalPurchase, colIndex, cellType: CellType.Numeric); colIndex++;
                }

                // The totals row goes directly below the last month row.
                lastRowNo++;
                sheet.CreateRow(lastRowNo);
                rowInstance = sheet.GetRow(lastRowNo);
                //------------------
                cellStyleRight = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right,
                                                                             0, 12, -1, true, BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None);
                // Footer amounts use the "$#,##0" format with no borders, as on the detail sheet.
                cellStyleRightWithFotmat = Velvevio.ExcelUtil.BodyNumericCellStyle(dataFomat, "$#,##0", sheet, true, BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None);
                // The label occupies only column 0, without a merge, so the sums fill columns 1 to
                // 5 directly under their matching amounts.
                Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleRight, "合計", cellIndex: 0, withMerged: false,
                                      firstRow: 0, lastRow: 0, firstCol: 0, lastCol: 0, cellType: null);
                Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleRightWithFotmat, ltRes.Sum(o => o.TotalRent), cellIndex: 1, withMerged: false,
                                     firstRow: 0, lastRow: 0, firstCol: 0, lastCol: 0, cellType: null);

                Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleRightWithFotmat, ltRes.Sum(o => o.TotalFreightage), cellIndex: 2, withMerged: false,
                                     firstRow: 0, lastRow: 0, firstCol: 0, lastCol: 0, cellType: null);

                Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleRightWithFotmat, ltRes.Sum(o => o.TotalRepaireFee), cellIndex: 3, withMerged: false,
                                     firstRow: 0, lastRow: 0, firstCol: 0, lastCol: 0, cellType: null);

                Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleRightWithFotmat, ltRes.Sum(o => o.TotalPurchase), cellIndex: 4, withMerged: false,
                                     firstRow: 0, lastRow: 0, firstCol: 0, lastCol: 0, cellType: null);

                // The grand total adds each item's four amounts, so it equals both the sum of the
                // row totals above it and the sum of the four footer cells to its left.
                Velvevio.ExcelUtil.SetCell(sheet, rowInstance, cellStyleRightWithFotmat, ltRes.Sum(o => o.TotalRent + o.TotalFreightage + o.TotalRepaireFee + o.TotalPurchase), cellIndex: 5, withMerged: false,
                                     firstRow: 0, lastRow: 0, firstCol: 0, lastCol: 0, cellType: null);
            }
        }

        #endregion
    }
}
