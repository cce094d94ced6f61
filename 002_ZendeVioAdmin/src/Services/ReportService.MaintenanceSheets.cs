/*
 * Writes two worksheets of a maintenance report into an NPOI XSSF workbook: a per-day count sheet
 * and a per-entry detail sheet. Both read the same ResultItem, whose List holds weeks, each week's
 * ltDate holds days, each day's List holds status groups, and each status group's List holds log
 * entries. Each method adds its own named sheet, writes a header row at row 0, and writes data
 * rows below it only when resObj.List is non-null and non-empty; otherwise the sheet holds just
 * the header.
 */
using ZendeVio.Admin.Models;
using static ZendeVio.Admin.Models.Export;
using static ZendeVio.Admin.Models.Report;
using static ZendeVio.Admin.Models.Report.Maintenance;
using ZendeVio.Admin.Interfaces;
using Su = Velvevio;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace ZendeVio.Admin.Services
{
    public partial class ReportService : IReportService
    {
        #region ReportService-Common-函數區
        /* 產生EXCEL檔案 | 設定統計sheet */
        private void SetMaintenanceDateSheet(XSSFWorkbook xssfworkbook , ResultItem resObj)
        {
            Su.Debug.AppendLog("==== SetMaintenanceDateSheet ====" , true);
            /* 建立 Sheet */
            ISheet sheet = xssfworkbook.CreateSheet("日統計");

            /* 設定標題：顯示需要的文字 */
            List<ItemsTitle> ltTitle = new List<ItemsTitle>()
            { new ItemsTitle { Name = "日期" , Width = 25 } };
            // Columns are the date followed by one column per ltStatus entry, in that order.
            // Widths are given to SetColumnWidth in 1/256 of a character, so a Width of 25 becomes
            // 6400.
            foreach (StatusItem item in resObj.ltStatus)
                ltTitle.Add(new ItemsTitle { Name = item.StatusString , Width = 15 });
            /* 設定寬度 */
            for (int i = 0 ; i < ltTitle.Count ; i++)
                sheet.SetColumnWidth(i , 256 * ltTitle[i].Width);
            /* 定義資料索引 */
            int rowIndex = 0;

            /* 設定 Excel 標題 */
            XSSFCellStyle newHeadCellStyle = Su.ExcelUtil.HeaderCellStyle(sheet);
            // CreateRow makes row 0, and GetRow fetches that same row so cells can be set on it.
            sheet.CreateRow(rowIndex);
            IRow newRow = sheet.GetRow(rowIndex);
            for (int i = 0 ; i < ltTitle.Count ; i++)
                Su.ExcelUtil.SetCell(sheet , newRow , newHeadCellStyle , ltTitle[i].Name , i);

            /* Check Item */
            if (resObj.List != null && resObj.List.Count > 0)
            {
                XSSFCellStyle newBodyLeftCellStyle = Su.ExcelUtil.BodyCellStyle(sheet , HorizontalAlignment.Left);
                XSSFCellStyle newBodyCenterCellStyle = Su.ExcelUtil.BodyCellStyle(sheet);
                XSSFCellStyle newBodyRightCellStyle = Su.ExcelUtil.BodyCellStyle(sheet , HorizontalAlignment.Right);

                /* 設定資料 */
                int columnIndex = 0;
                // Walks weeks, then days, so rows come out in list order with one row per day and
                // no week separator rows.
                foreach (WeekObj item1 in resObj.List)
                    foreach (DateObj item2 in item1.ltDate)
                    {
                        // The index is raised before each row is created, so data starts at row 1
                        // under the header; two weeks of seven days fill rows 1 to 14.
                        rowIndex++;
                        sheet.CreateRow(rowIndex);
                        newRow = sheet.GetRow(rowIndex);

                        // Each day row restarts at column 0; status counts then go into columns 1,
                        // 2 and so on.
                        columnIndex = 0;
                        Su.ExcelUtil.SetCell(sheet , newRow , newBodyCenterCellStyle , item2.DateString , columnIndex);
                        // Counts are placed by position in the day's List, so they line up under
                        // the headers only when that list follows the order and length of
                        // resObj.ltStatus.
                        foreach (StatusItem item3 in item2.List)
                        {
                            columnIndex++;
                            // The cell value is the number of log entries for this status on this
                            // day.
                            Su.ExcelUtil.SetCell(sheet , newRow , newBodyRightCellStyle , item3.List.Count , columnIndex);
                        }
                    }

                /* 設定統計 */
                rowIndex++;
                // The total row sits directly after the last day row; after rows 1 to 14 it
                // becomes row 15.
                sheet.CreateRow(rowIndex);
                newRow = sheet.GetRow(rowIndex);
                XSSFCellStyle newBodyCellStyle = Su.ExcelUtil.BodyCellStyle(sheet , HorizontalAlignment.Right , isBold: true);
                columnIndex = 0;
                Su.ExcelUtil.SetCell(sheet , newRow , newBodyCellStyle , "總計" , columnIndex);
                // Totals are taken from each ltStatus entry's own List rather than summed from the
                // day cells above.
                foreach (StatusItem item in resObj.ltStatus)
                {
                    columnIndex++;
                    Su.ExcelUtil.SetCell(sheet , newRow , newBodyCellStyle , item.List.Count , columnIndex);
                }
            }
        }

        /* 產生EXCEL檔案 | 設定明細sheet */
        private void SetMaintenanceDetailSheet(XSSFWorkbook xssfworkbook , ResultItem resObj)
        {
            // Produces a flat listing with three fixed columns: date, status and the entry's
            // PropertyNo.
            Su.Debug.AppendLog("==== SetMaintenanceDetailSheet ====" , true);
            /* 建立 Sheet */
            ISheet sheet = xssfworkbook.CreateSheet("明細");

            /* 設定標題：顯示需要的文字 */
            List<ItemsTitle> ltTitle = new List<ItemsTitle>()
            { new ItemsTitle { Name = "日期" , Width = 25 } ,
              new ItemsTitle { Name = "類型" , Width = 15 } ,
              new ItemsTitle { Name = "產編" , Width = 20 } };
            /* 設定寬度 */
            for (int i = 0 ; i < ltTitle.Count ; i++)
                sheet.SetColumnWidth(i , 256 * ltTitle[i].Width);
            /* 定義資料索引 */
            int rowIndex = 0;

            /* 設定 Excel 標題 */
            XSSFCellStyle newHeadCellStyle = Su.ExcelUtil.HeaderCellStyle(sheet);
            sheet.CreateRow(rowIndex);
            IRow newRow = sheet.GetRow(rowIndex);
            for (int i = 0 ; i < ltTitle.Count ; i++)
                Su.ExcelUtil.SetCell(sheet , newRow , newHeadCellStyle , ltTitle[i].Name , i);

            /* Check Item */
            if (resObj.List != null && resObj.List.Count > 0)
            {
                XSSFCellStyle newBodyLeftCellStyle = Su.ExcelUtil.BodyCellStyle(sheet , HorizontalAlignment.Left);
                XSSFCellStyle newBodyCenterCellStyle = Su.ExcelUtil.BodyCellStyle(sheet);

                /* 設定資料 */
                foreach (WeekObj item1 in resObj.List)
                    foreach (DateObj item2 in item1.ltDate)
                        foreach (StatusItem item3 in item2.List)
                            foreach (LogItem item4 in item3.List)
                            {
                                // Exactly one row is written per log entry, so a day or status
                                // with no entries adds no row at all.
                                rowIndex++;
                                sheet.CreateRow(rowIndex);
                                newRow = sheet.GetRow(rowIndex);

                                int columnIndex = 0;
                                Su.ExcelUtil.SetCell(sheet , newRow , newBodyCenterCellStyle , item2.DateString , columnIndex);
                                columnIndex++;
                                // The type column shows the StatusString of the group that holds
                                // the entry.
                                Su.ExcelUtil.SetCell(sheet , newRow , newBodyCenterCellStyle , item3.StatusString , columnIndex);
                                columnIndex++;
                                // PropertyNo is left-aligned, while the date and type columns use
                                // the centered style.
                                Su.ExcelUtil.SetCell(sheet , newRow , newBodyLeftCellStyle , item4.PropertyNo , columnIndex);
                            }
            }
        }
        #endregion
    }
}
