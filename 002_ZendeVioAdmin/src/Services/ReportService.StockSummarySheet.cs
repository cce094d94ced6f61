/*
 * Builds an NPOI worksheet that counts result records by status for each product and seat-width
 * combination. The caller's column list is extended with one column per status that passes the
 * query's status filter and occurs at least once in the results. That same filter is repeated when
 * writing data rows and the totals row, so each count lands under its header. Rows go in order:
 * header, one row per product/seat-width group, a totals row, then a timestamp footer. All styling
 * and cell writes go through ExcelUtil helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Models;
using ZendeVio.Core;
using Velvevio;
using static ZendeVio.Admin.Models.Export;
using NPOI.XSSF.UserModel;
using NPOI.SS.UserModel;
using System.Reflection;
using static ZendeVio.Admin.Models.ReportService.RepairHistory;

namespace ZendeVio.Admin.Services
{
    public partial class ReportService : IReportService
    {
        // 輔具數量統計
        public void SetStockSummarySheet(XSSFWorkbook xssfworkbook, List<ZendeVio.Admin.Models.ReportService.RepairHistory.ResultItem> ltRes, ZendeVio.Admin.Models.ReportService.RepairHistory.Query postBody,
            List<ItemsTitle> cols, List<object> ltStockStatus)
        {
            #region 查詢後即時產生工作表
            Debug.AppendLog($"==== {MethodBase.GetCurrentMethod().Name} ====", true);

            //NPOI產生Excel
            //建立工作表
            ISheet sheet = xssfworkbook.CreateSheet("輔具數量統計");
            //建立表頭名稱
            #region 表頭
            foreach (dynamic status in ltStockStatus)
            {
                // A null or empty Status filter keeps every status; otherwise only statuses whose
                // Value is listed can get a column.
                if (postBody.Status != null && postBody.Status.Any())
                {
                    if (!postBody.Status.Contains((int)status.Value))
                        continue;
                }

                // A status with no matching record anywhere in ltRes gets no column even if the
                // filter lists it. The new column is appended to the caller's own cols list, so
                // the caller sees it after this returns.
                var cnt = ltRes.Count(o => o.Status == (int)status.Value);
                if (cnt > 0)
                {
                    cols.Add(new()
                    {
                        Name = status.Display,
                        Width = 26
                    });
                }
            }

            //安特性數量
            for (int col = 0; col < cols.Count; col++)
            {
                // NPOI measures column width in 1/256 of a character, so a Width of 26 becomes
                // 6656.
                sheet.SetColumnWidth(col, cols[col].Width * 256);
            }
            #endregion

            int rowIndex = 0; //預設值
            var COLOR_FONT_WHITE = IndexedColors.White.Index;
            var COLOR_BACKCOLOR_GREY = IndexedColors.Grey50Percent.Index;
            var BORDER_STYLE_THIN = BorderStyle.Thin;
            //表頭的XSSFCellStyle
            XSSFCellStyle stHead = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, COLOR_BACKCOLOR_GREY, 12, COLOR_FONT_WHITE, true,
                BORDER_STYLE_THIN, BORDER_STYLE_THIN, BORDER_STYLE_THIN, BORDER_STYLE_THIN, VerticalAlignment.Distributed);

            sheet.CreateRow(rowIndex);
            var rowHead = sheet.GetRow(rowIndex);
            for (int c = 0; c < cols.Count; c++)
            {
                ExcelUtil.SetCell(sheet, rowHead, stHead, cols[c].Name, c, false);
            }

            IDataFormat format = xssfworkbook.CreateDataFormat();

            // With no results, only the header row is written; there is no totals row or footer.
            if (ltRes != null && ltRes.Count > 0)
            {
                XSSFCellStyle stDataLeft = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Left, 0, 12, -1, false,
                    BORDER_STYLE_THIN, BORDER_STYLE_THIN, BORDER_STYLE_THIN, BORDER_STYLE_THIN);
                XSSFCellStyle stDataCenter = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Center, 0, 12, -1, false,
                    BORDER_STYLE_THIN, BORDER_STYLE_THIN, BORDER_STYLE_THIN, BORDER_STYLE_THIN);
                XSSFCellStyle stDataRight = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 12, -1, false,
                    BORDER_STYLE_THIN, BORDER_STYLE_THIN, BORDER_STYLE_THIN, BORDER_STYLE_THIN);
                //數字右對齊
                XSSFCellStyle stDataRightNum = ExcelUtil.BodyNumericCellStyle(format, "#,##0", sheet, false,
                    BORDER_STYLE_THIN, BORDER_STYLE_THIN, BORDER_STYLE_THIN, BORDER_STYLE_THIN);

                // Each group is one output row. Groups are ordered by the ProductSort of their
                // first record, with ties broken by ProductId and then SeatWidthAttrId.
                var rsort = ltRes
                    .GroupBy(o => new { o.ProductId, o.SeatWidthAttrId }).OrderBy(g => g.First().ProductSort).ThenBy(g => g.Key.ProductId).ThenBy(g => g.Key.SeatWidthAttrId);

                int colIndex = 0;
                IRow rowBody;
                foreach (var res in rsort)
                {
                    #region 輔具明細
                    rowIndex++;
                    sheet.CreateRow(rowIndex);
                    rowBody = sheet.GetRow(rowIndex);
                    colIndex = 0;

                    // The four descriptive cells come from the group's first record and fill
                    // columns 0 to 3. Status counts start at column 4, so they line up with the
                    // header only when cols held four entries before the status columns were
                    // appended.
                    ExcelUtil.SetCell(sheet, rowBody, stDataLeft, res.First().ParentCategoryName, colIndex); colIndex++;
                    ExcelUtil.SetCell(sheet, rowBody, stDataLeft, res.First().CategoryName, colIndex); colIndex++;
                    ExcelUtil.SetCell(sheet, rowBody, stDataLeft, res.First().ProductCode, colIndex); colIndex++;
                    ExcelUtil.SetCell(sheet, rowBody, stDataLeft, res.First().SeatWidthAttrName, colIndex);

                    // This loop must skip exactly the statuses the header loop skipped. If the
                    // filter changes in one of the three loops, the counts shift under the wrong
                    // headings.
                    foreach (dynamic status in ltStockStatus)
                    {
                        if (postBody.Status != null && postBody.Status.Any())
                        {
                            if (!postBody.Status.Contains((int)status.Value))
                                continue;
                        }

                        var cnt = ltRes.Count(o => o.Status == (int)status.Value);
                        if (cnt > 0)
                        {
                            // colIndex advances only for statuses that got a header column. For
                            // example, with filter [1, 3], where status 3 occurs in the results
                            // and status 1 does not, the single status column is index 4 and holds
                            // status 3.
                            colIndex++;
                            //計算rowIndex, colIndex包含的合計數
                            var subtotal = res.Count(o => o.Status == (int)status.Value);
                            if (subtotal > 0)
                            {
                                ExcelUtil.SetCell(sheet, rowBody, stDataRightNum, subtotal, colIndex, false, 0, 0, 0, 0, CellType.Numeric);
                            }
                            else
                            {
                                // A group with no records of this status gets a bordered blank
                                // cell rather than a 0.
                                ExcelUtil.SetCell(sheet, rowBody, stDataRight, "", colIndex, false, 0, 0, 0, 0, CellType.Numeric);
                            }
                        }
                    }
                    #endregion
                }

                #region 輸出小計與總計
                rowIndex++;
                sheet.CreateRow(rowIndex);
                rowBody = sheet.GetRow(rowIndex);
                // Starting at 3 makes the first status total land in column 4 after the increment,
                // matching the data rows.
                colIndex = 3;

                XSSFCellStyle stDataRightTotal = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 12, -1, true,
                    BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None);
                XSSFCellStyle stDataRightTotalNum = ExcelUtil.BodyNumericCellStyle(format, "#,##0", sheet, true,
                    BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None);

                // The "合計" label is given the range from column 0 to colIndex (3) of this row,
                // covering the four descriptive columns.
                ExcelUtil.SetCell(sheet, rowBody, stDataRightTotal, "合計", 0, true, rowIndex, rowIndex, 0, colIndex, null, 25);

                foreach (dynamic status in ltStockStatus)
                {
                    if (postBody.Status != null && postBody.Status.Any())
                    {
                        if (!postBody.Status.Contains((int)status.Value))
                            continue;
                    }

                    var cnt = ltRes.Count(o => o.Status == (int)status.Value);
                    if (cnt > 0)
                    {
                        colIndex++;
                        //計算rowIndex, colIndex包含的合計數
                        var subtotal = ltRes.Count(o => o.Status == (int)status.Value);
                        if (subtotal > 0)
                        {
                            ExcelUtil.SetCell(sheet, rowBody, stDataRightTotalNum, subtotal, colIndex, false, 0, 0, 0, 0, CellType.Numeric);
                        }
                    }
                }
                #endregion

                XSSFCellStyle stFooter = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 10, -1, false,
                    BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None);

                rowIndex++;
                sheet.CreateRow(rowIndex);
                rowBody = sheet.GetRow(rowIndex);
                // The footer's range ends at cols.Count - 1, which includes the appended status
                // columns. The timestamp uses local time from DateTime.Now.
                ExcelUtil.SetCell(sheet, rowBody, stFooter, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " 製表", 0, true, rowIndex, rowIndex, 0, cols.Count - 1, null, 20);
            }

            #endregion
        }

    }
}
