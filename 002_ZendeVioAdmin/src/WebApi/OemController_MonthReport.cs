/*
 * Builds the monthly reconciliation statement for contractor work in one market.
 * GetRepairBillInvoice returns the repair-bill invoice data as an object. ExportBill assembles an
 * Excel workbook and returns it as an .xlsx download. Both endpoints first turn a MarketId of -1
 * into the calling admin's market and then query with that id. ExportBill fetches the shipment,
 * cleaning and repair lists once each and passes every list to both its detail sheet and its
 * invoice sheet. The two sheet builders shown write rows top-down through one running curRow
 * counter: fixed header, title, market header, column headers, data rows, total row and a
 * timestamp footer.
 */
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Models.Export;
using ZendeVio.Admin.Models.Oem;
using ZendeVio.Admin.Models.Oem.Report;
using ZendeVio.Admin.Models.Oem.Report.OemBill;
using ZendeVio.Admin.Models.Report.Lease;
using ZendeVio.Core.CacheStore;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Enums.Auth;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using static ZendeVio.Core.Enums.SystemParameters;
using static ZendeVio.Infrastructure.Helpers.BillCalcHelper;
using ZendeVio.Infrastructure.Helpers;
using static ZendeVio.Admin.Models.Export.OutputInvoiceNoForm;
using static ZendeVio.Admin.Models.Oem.Store.StoreQuery;
using ZendeVio.Core.Helpers;
using ZendeVio.Admin.Misc;
using NPOI.SS.UserModel;
using static ZendeVio.Admin.Models.Oem.Report.OemBill.Bill;
using static ZendeVio.Admin.Models.Export.Common.CommonMarket;

namespace ZendeVio.Admin.WebApi
{
    public partial class OemController : BaseApiController
    {
        /// <summary>
        /// 請款發票
        /// </summary>
        [AdminAuthorizeFilter(new[] { Code.RatsOemBillMonthReport })]
        [HttpPost]
        public async Task<object> GetRepairBillInvoice([FromBody] Query postBody)
        {
            Velvevio.Debug.AppendLog("=================================== 代工_對帳報表 (請款發票-維修) OemController.GetRepairBillInvoice ====================================", true);

            // A MarketId of -1 is replaced in postBody itself, so every later service call that
            // takes postBody sees the resolved market id rather than -1.
            if (postBody.MarketId == -1)
            {
                postBody.MarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            }

            // The repair items come from the same postBody query, so the invoice reflects exactly
            // the filtered month and market of the request.
            List<RepairItem> ltRes = await _oemService.GetRepairBillList(postBody);

            Market market = await _storeService.GetOneMarket(postBody.MarketId);

            // The invoice object is built from the fetched items plus the market record and
            // returned as is; no further shaping happens in this endpoint.
            var res = _oemService.GetRepairBillInvoiceObj(ltRes, market);
            return res;
        }


        /// <summary>
        /// 下載檔案
        /// </summary>
        [AdminAuthorizeFilter(new[] { Code.RatsOemBillMonthReport })]
        [HttpPost]
        public async Task<object> ExportBill([FromBody] Query postBody)
        {
            Velvevio.Debug.AppendLog("=================================== 代工_對帳報表 (匯出報表) OemController.ExportBill ====================================", true);

            // Same -1 resolution as the invoice endpoint; it must run before GetOneMarket and the
            // bill queries so they all use the real market id.
            if (postBody.MarketId == -1)
            {
                postBody.MarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            }

            // One workbook is shared by every sheet builder below, so the tab order in the
            // downloaded file follows the order of these calls.
            XSSFWorkbook xssfworkbook = new XSSFWorkbook();
            Market market = await _storeService.GetOneMarket(postBody.MarketId);

            // (1) - 運費
            List<ResultItem> ltShipments = await _oemService.GetShipmentBillList(postBody);
            // The builder adds its sheet to the shared workbook and keeps no state between calls;
            // the same ltShipments list is reused for the shipment invoice sheet further down.
            await SetShipmentSheet(xssfworkbook, postBody, ltShipments, market);

            // (2) - 清潔費
            List<ResultItem> ltCleans = await _oemService.GetCleanBillList(postBody);
            await SetCleanSheet(xssfworkbook, postBody, ltCleans, market);

            // (3) - 維修費
            List<RepairItem> ltRepairs = await _oemService.GetRepairBillList(postBody);
            // The repair list is fetched here once and later passed to SetRepairInvoiceSheet, so
            // the detail sheet and the invoice sheet cannot drift apart.
            await SetRepairSheet(xssfworkbook, postBody, ltRepairs, market);

            // (4) - 運費請款發票
            await SetShipmentInvoiceSheet(xssfworkbook, postBody, ltShipments, market);

            // (5) - 清潔費 維修費 請款發票
            await SetCleanInvoiceSheet(xssfworkbook, postBody, ltCleans, market);
            // Reuses ltCleans and ltRepairs fetched above instead of querying again, keeping list
            // and invoice totals consistent.
            await SetRepairInvoiceSheet(xssfworkbook, postBody, ltRepairs, market);

            //(-) 輸出檔案
            var stream = new System.IO.MemoryStream();
            // With leaveOpen false the memory stream is closed after writing, which is harmless
            // here because MemoryStream.ToArray still returns the buffer after close.
            xssfworkbook.Write(stream, false);
            // The Chinese base name is URL-encoded as UTF-8 so it survives the download header,
            // and a yyyyMMddHHmmss suffix from the server clock keeps successive exports distinct.
            string fileName = HttpUtility.UrlEncode("代工對帳單", Encoding.UTF8) + System.DateTime.Now.ToString("yyyyMMddHHmmss") + ".xlsx";
            // The bytes are returned with the standard xlsx MIME type and the file name built
            // above.
            return File(stream.ToArray(), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
        }

        /// <summary>
        /// (1) 工作表 - 運費列表
        /// </summary>
        private async Task SetShipmentSheet(XSSFWorkbook xssfworkbook, Query postBody, List<ResultItem> ltRes, Market market)
        {
            Velvevio.Debug.AppendLog("==== SetShipmentSheet ====", true);

            //(1) 工作表
            string sheetName = (postBody.StartDate.Year - 1911).ToString() + "." + postBody.StartDate.Month.ToString("00") + "運費";
            // The sheet name uses the ROC year, Gregorian year minus 1911, plus a two-digit month:
            // a StartDate year of 2020 with month 7 gives "109.07運費".
            ISheet sheet = xssfworkbook.CreateSheet(sheetName);

            // (2) 標題
            List<ItemsTitle> cols = new()
            {
                new ItemsTitle(){ Name="類型", Width=15  },
                new ItemsTitle(){ Name="預計出貨/回收日", Width=20  },
                new ItemsTitle(){ Name="收送日", Width=15  },                
                new ItemsTitle(){ Name="姓名", Width=20  },
                new ItemsTitle(){ Name="運費區別", Width=20  },
                new ItemsTitle(){ Name="產編", Width=20  },                
                new ItemsTitle(){ Name="數量", Width=10  },
                new ItemsTitle(){ Name="金額", Width=10  },
                new ItemsTitle(){ Name="小計金額", Width=10  },
                
                new ItemsTitle(){ Name="出貨單/回收單編號", Width=30  },
                new ItemsTitle(){ Name="備註", Width=50  },
            };

            // 必須在 create 以後才能設定欄寬
            for (int i = 0; i < cols.Count; i++)
            {
                // Column width is in units of 1/256 of a character, so Width=15 becomes 3840 and
                // Width=50 becomes 12800.
                sheet.SetColumnWidth(i, 256 * cols[i].Width);
            }

            var curRow = 0;

            // (3) 固定表頭
            curRow = await _reportHelperService.SetFixHeader(sheet, curRow);
            // SetFixHeader returns the row index it ended on; the increment moves to the next free
            // row for the title.
            curRow++;

            // (4) 標題
            var cellStyle = Velvevio.ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, IndexedColors.White.Index, 14);
            // CreateRow followed by GetRow returns the same new row; this create-then-get pair is
            // the pattern for every row in the sheet.
            sheet.CreateRow(curRow);
            IRow row = sheet.GetRow(curRow);
            // The title is merged across columns 0 to cols.Count - 1 (0 to 10) with row height 20;
            // the month has no leading zero, so month 3 reads "3月份運費對帳單".
            Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle, postBody.StartDate.Month.ToString() + "月份運費對帳單", 0, true, curRow, curRow, 0, cols.Count - 1, null, 20);

            //(6) 店家
            _reportHelperService.SetMarketHeader(sheet, ref curRow, cellStyle, market, null, 0, cols.Count - 1);

            // SetMarketHeader takes curRow by ref and advances it over the rows it writes; this
            // increment puts the column header row after them.
            curRow++;

            //(5) 欄位
            var headerFontColor = IndexedColors.White.Index;
            var headerFillColor = IndexedColors.Grey50Percent.Index;
            var headerBorderStyle = BorderStyle.Thin;
            // The header style combines a grey 50% fill, white font, size 12 and thin borders on
            // all four sides, and it is shared by every column header cell.
            cellStyle = Velvevio.ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, headerFillColor, 12, headerFontColor, true, headerBorderStyle, headerBorderStyle, headerBorderStyle, headerBorderStyle);
            sheet.CreateRow(curRow);
            row = sheet.GetRow(curRow);
            for (int i = 0; i < cols.Count; i++)
            {
                // Header cells are written in list order, so column index i here matches the j
                // counter used for data cells below.
                Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle, cols[i].Name, i);
            }

            // 資料格式
            var dataFormat = xssfworkbook.CreateDataFormat();

            // (7) 資料
            if (ltRes != null && ltRes.Count > 0)
            {
                // Alignment comes from the argument, not the variable name: rightAlignCellStyle
                // aligns left. This whole block, including the total row and footer, runs only for
                // a non-empty list, so an empty month yields a sheet with headers only.
                var rightAlignCellStyle = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Left, 0, 12, -1, false, headerBorderStyle, headerBorderStyle, headerBorderStyle, headerBorderStyle);
                var centerAlignCellStyle = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Center, 0, 12, -1, false, headerBorderStyle, headerBorderStyle, headerBorderStyle, headerBorderStyle);
                var leftAlignAlignCellStyle = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 12, -1, false, headerBorderStyle, headerBorderStyle, headerBorderStyle, headerBorderStyle);
                // The "#,##0" format shows thousands separators and no decimals, so a value of
                // 12345.6 displays as 12,346 while the cell keeps the full number.
                var numberAlignCellStyle = Velvevio.ExcelUtil.BodyNumericCellStyle(dataFormat, "#,##0", sheet, false, headerBorderStyle, headerBorderStyle, headerBorderStyle, headerBorderStyle);

                // A decimal accumulator avoids rounding drift when summing money; every row's
                // SubTotal is added, including rows marked as cancelled.
                var subtotal_sum = 0M;
                foreach (var res in ltRes)
                {
                    curRow++;
                    sheet.CreateRow(curRow);
                    row = sheet.GetRow(curRow);
                    // Default row height is 16; it grows with the stock count so that each
                    // property number gets its own visual line.
                    int rowHeight = 16;

                    // 如果 stock 存在，則擴增列高                    
                    if (res.Stocks != null && res.Stocks.Count > 0)
                    {
                        // Three stocks give a height of 48, matching the three lines produced in
                        // stockNo below.
                        rowHeight = 16 * res.Stocks.Count;
                    }

                    String stockNo = "";
                    var j = 0;
                    // Cancelled items keep their row but get "(取消)" appended to the type text; j
                    // advances once per cell so the columns stay aligned with the header list.
                    Velvevio.ExcelUtil.SetCell(sheet, row, rightAlignCellStyle, (res.ChargeTypeString + (res.IsCancel ? "(取消)" : "")), j++, false, 0, 0, 0, 0, null, rowHeight);
                    Velvevio.ExcelUtil.SetCell(sheet, row, rightAlignCellStyle, res.ScheduleDate.ToString("yyyy-MM-dd"), j++, false, 0, 0, 0, 0, null, rowHeight);
                    Velvevio.ExcelUtil.SetCell(sheet, row, rightAlignCellStyle, res.EventDate.ToString("yyyy-MM-dd"), j++, false, 0, 0, 0, 0, null, rowHeight);
                    Velvevio.ExcelUtil.SetCell(sheet, row, rightAlignCellStyle, res.Receiver, j++, false, 0, 0, 0, 0, null, rowHeight);
                    Velvevio.ExcelUtil.SetCell(sheet, row, rightAlignCellStyle, res.FreightAreaName, j++, false, 0, 0, 0, 0, null, rowHeight);
                    if (res.Stocks != null && res.Stocks.Count > 0)
                    {
                        var i = 0;
                        foreach (var stocks in res.Stocks)
                        {
                            i++;
                            // Entries are numbered from 1 and joined by "\r" only between items,
                            // so two stocks give "(1) A\r(2) B" with no trailing separator.
                            stockNo += "(" + i.ToString() + ") " + stocks.PropertyNo;
                            if (i < res.Stocks.Count)
                            {
                                stockNo += "\r";
                            }
                        }
                    }
                    // When there are no stocks, stockNo stays empty and an empty cell is still
                    // written, so later columns do not shift.
                    Velvevio.ExcelUtil.SetCell(sheet, row, centerAlignCellStyle, stockNo, j++, false, 0, 0, 0, 0, null, rowHeight);
                    // Qty, Charge and SubTotal are written as numeric cells so the "#,##0" format
                    // applies and the sheet can still sum them.
                    Velvevio.ExcelUtil.SetCell(sheet, row, numberAlignCellStyle, res.Qty, j++, false, 0, 0, 0, 0, CellType.Numeric, rowHeight);
                    Velvevio.ExcelUtil.SetCell(sheet, row, numberAlignCellStyle, res.Charge, j++, false, 0, 0, 0, 0, CellType.Numeric, rowHeight);
                    Velvevio.ExcelUtil.SetCell(sheet, row, numberAlignCellStyle, res.SubTotal, j++, false, 0, 0, 0, 0, CellType.Numeric, rowHeight);
                    subtotal_sum += res.SubTotal;                    
                    // ChargeTypeNum fills column 9, the "出貨單/回收單編號" column, and Memo fills the
                    // last column.
                    Velvevio.ExcelUtil.SetCell(sheet, row, rightAlignCellStyle, res.ChargeTypeNum, j++, false, 0, 0, 0, 0, null, rowHeight);                
                    Velvevio.ExcelUtil.SetCell(sheet, row, rightAlignCellStyle, res.Memo, j++, false, 0, 0, 0, 0, null, rowHeight);
                    // Row height adjustment runs only after all eleven cells are written, so it
                    // sees the final content of the row.
                    Velvevio.ExcelUtil.AdjustRowHeight(sheet, row, 20);
                }

                // 合計行
                curRow++;
                sheet.CreateRow(curRow);
                row = sheet.GetRow(curRow); 
                // The total row uses a borderless style, which sets it apart from the bordered
                // data grid above.
                cellStyle = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 12, -1, true, BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None);                             
                var totalAlignCellStyle = Velvevio.ExcelUtil.BodyNumericCellStyle(dataFormat, "$#,##0", sheet, true);                
                // The label is merged across columns 0 to 7 so the sum lands in column 8, directly
                // under the "小計金額" header.
                Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle, "合計總額", 0, true, curRow, curRow, 0, 7, null, 25);               
                // The "$#,##0" format adds a dollar sign to the total, so a sum of 4500 displays
                // as $4,500.
                Velvevio.ExcelUtil.SetCell(sheet, row, totalAlignCellStyle, subtotal_sum, 8, false, 0, 0, 0, 0, CellType.Numeric, 25); 
                // An empty cell with the same borderless style is written at column 9, right after
                // the total.
                Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle, "", 9, false, 0, 0, 0, 0, null, 25);              

                //(9) 結尾
                curRow++;
                sheet.CreateRow(curRow);
                row = sheet.GetRow(curRow);
                cellStyle = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 10, -1, false);
                // The footer stamps the generation time from the server clock, right-aligned and
                // merged across all columns.
                Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle, System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " 製表", 0, true, curRow, curRow, 0, cols.Count - 1, null, 20);
            }
        }

        /// <summary>
        /// (2) 工作表 - 清潔列表
        /// </summary>
        private async Task SetCleanSheet(XSSFWorkbook xssfworkbook, Query postBody, List<ResultItem> ltRes, Market market)
        {
            Velvevio.Debug.AppendLog("==== SetCleanSheet ====", true);

            //(1) 工作表
            string sheetName = (postBody.StartDate.Year - 1911).ToString() + "." + postBody.StartDate.Month.ToString("00") + "清潔費";
            // The sheet name follows the same ROC year-and-month rule as the shipment sheet with
            // the suffix "清潔費", so month 7 of 2020 gives "109.07清潔費".
            ISheet sheet = xssfworkbook.CreateSheet(sheetName);

            // (2) 標題
            List<ItemsTitle> cols = new()
            {
                new ItemsTitle(){ Name="清潔日", Width=15  },
                new ItemsTitle(){ Name="JDE料號", Width=15  },
                new ItemsTitle(){ Name="型號", Width=20  },
                new ItemsTitle(){ Name="品名", Width=20  },
                new ItemsTitle(){ Name="產編", Width=20  },
                new ItemsTitle(){ Name="數量", Width=10  },
                new ItemsTitle(){ Name="金額", Width=10  },
                new ItemsTitle(){ Name="小計金額", Width=10  },
                new ItemsTitle(){ Name="備註", Width=50  },              
            };

            // 必須在 create 以後才能設定欄寬
            for (int i = 0; i < cols.Count; i++)
            {
                // Widths are again 256 times the character count, applied to each of the nine
                // columns of this sheet.
                sheet.SetColumnWidth(i, 256 * cols[i].Width);
            }

            var curRow = 0;

            // (3) 固定表頭
            curRow = await _reportHelperService.SetFixHeader(sheet, curRow);
            // curRow starts at 0, is moved past the fixed header, and then points at the title
            // row.
            curRow++;

            // (4) 標題
            var cellStyle = Velvevio.ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, IndexedColors.White.Index, 14);
            sheet.CreateRow(curRow);
            IRow row = sheet.GetRow(curRow);
            // Same merged title pattern as the shipment sheet, spanning columns 0 to 8 because
            // this sheet has nine columns.
            Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle, postBody.StartDate.Month.ToString() + "月份清潔費對帳單", 0, true, curRow, curRow, 0, cols.Count - 1, null, 20);

            //(6) 店家
            _reportHelperService.SetMarketHeader(sheet, ref curRow, cellStyle, market, null, 0, cols.Count - 1);

            // As on the shipment sheet, SetMarketHeader has already moved curRow by ref, and this
            // increment starts the column header row.
            curRow++;

            //(5) 欄位
            var headerFontColor = IndexedColors.White.Index;
            var headerFillColor = IndexedColors.Grey50Percent.Index;
            var headerBorderStyle = BorderStyle.Thin;
            // Same grey, white-font, thin-bordered header style as the shipment sheet, rebuilt
            // here against this sheet.
            cellStyle = Velvevio.ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, headerFillColor, 12, headerFontColor, true, headerBorderStyle, headerBorderStyle, headerBorderStyle, headerBorderStyle);
            sheet.CreateRow(curRow);
            row = sheet.GetRow(curRow);
            for (int i = 0; i < cols.Count; i++)
            {
                Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle, cols[i].Name, i);
            }

            // 資料格式
            var dataFormat = xssfworkbook.CreateDataFormat();

            // (7) 資料
            if (ltRes != null && ltRes.Count > 0)
            {
                // The styles match the shipment sheet, including rightAlignCellStyle being
                // left-aligned; total and footer again appear only when the list has items.
                var rightAlignCellStyle = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Left, 0, 12, -1, false, headerBorderStyle, headerBorderStyle, headerBorderStyle, headerBorderStyle);
                var centerAlignCellStyle = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Center, 0, 12, -1, false, headerBorderStyle, headerBorderStyle, headerBorderStyle, headerBorderStyle);
                var leftAlignAlignCellStyle = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 12, -1, false, headerBorderStyle, headerBorderStyle, headerBorderStyle, headerBorderStyle);
                var numberAlignCellStyle = Velvevio.ExcelUtil.BodyNumericCellStyle(dataFormat, "#,##0", sheet, false, headerBorderStyle, headerBorderStyle, headerBorderStyle, headerBorderStyle);

                var subtotal_sum = 0M;
                // ltRes.ToList() iterates a copy of the list; unlike the shipment sheet, no row
                // height is passed, because each cleaning row holds a single property number.
                foreach (var res in ltRes.ToList())
                {
                    curRow++;
                    sheet.CreateRow(curRow);
                    row = sheet.GetRow(curRow);
                    var i = 0;
                    // Cells follow the header order by index i: column 1 "JDE料號" receives ModelNo
                    // and column 2 "型號" receives ProductCode.
                    Velvevio.ExcelUtil.SetCell(sheet, row, rightAlignCellStyle, res.EventDate.ToString("yyyy-MM-dd"), i++, false, 0, 0, 0, 0, null);
                    Velvevio.ExcelUtil.SetCell(sheet, row, rightAlignCellStyle, res.ModelNo, i++, false, 0, 0, 0, 0, null);
                    Velvevio.ExcelUtil.SetCell(sheet, row, rightAlignCellStyle, res.ProductCode, i++, false, 0, 0, 0, 0, null);
                    Velvevio.ExcelUtil.SetCell(sheet, row, rightAlignCellStyle, res.ProductName, i++, false, 0, 0, 0, 0, null);
                    Velvevio.ExcelUtil.SetCell(sheet, row, rightAlignCellStyle, res.PropertyNo, i++, false, 0, 0, 0, 0, null);
                    Velvevio.ExcelUtil.SetCell(sheet, row, numberAlignCellStyle, res.Qty, i++, false, 0, 0, 0, 0, CellType.Numeric);
                    Velvevio.ExcelUtil.SetCell(sheet, row, numberAlignCellStyle, res.Charge, i++, false, 0, 0, 0, 0, CellType.Numeric);
                    Velvevio.ExcelUtil.SetCell(sheet, row, numberAlignCellStyle, res.SubTotal, i++, false, 0, 0, 0, 0, CellType.Numeric);
                    // Every row's SubTotal feeds the sheet total; there is no cancelled-row
                    // handling in this sheet.
                    subtotal_sum += res.SubTotal;                    
                    Velvevio.ExcelUtil.SetCell(sheet, row, rightAlignCellStyle, res.Memo, i++, false, 0, 0, 0, 0, null);
                }

                // 合計行
                curRow++;
                sheet.CreateRow(curRow);
                row = sheet.GetRow(curRow);                
                cellStyle = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 12, -1, true, BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None);                             
                var totalAlignCellStyle = Velvevio.ExcelUtil.BodyNumericCellStyle(dataFormat, "$#,##0", sheet, true);                
                // The label is merged over columns 0 to 6 so the sum sits in column 7, the "小計金額"
                // column of this nine-column layout.
                Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle, "合計總額", 0, true, curRow, curRow, 0, 6, null, 25);               
                Velvevio.ExcelUtil.SetCell(sheet, row, totalAlignCellStyle, subtotal_sum, 7, false, 0, 0, 0, 0, CellType.Numeric, 25);   

                //(8) 結尾
                curRow++;
                sheet.CreateRow(curRow);
                row = sheet.GetRow(curRow);
                cellStyle = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 10, -1, false);
                // The generation timestamp footer spans all nine columns, as on the shipment
                // sheet.
                Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle, System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " 製表", 0, true, curRow, curRow, 0, cols.Count - 1, null, 20);
            }
        }        
    }
}
