/*
 * Builds Excel sheets for OEM monthly bills and serves the OEM repair-and-cleaning history and
 * maintenance endpoints. The private sheet builders add sheets to a workbook the caller supplies.
 * The repair statement is laid out row by row here. The three invoice sheets turn an InvoiceObj
 * from _oemService into an InvoiceSheet and leave the drawing to
 * _reportHelperService.SetInvoiceSheet. Each endpoint that takes a MarketId of -1 first swaps it
 * for the current admin's market. The endpoints then run a query from _reportService, either
 * paging it as JSON or writing every row to an .xlsx download.
 */
using System.Text;
using System.Web;
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Models;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using static ZendeVio.Admin.Models.Oem.Report;
using static ZendeVio.Admin.Models.Export;
using NPOI.XSSF.UserModel;
using NPOI.SS.UserModel;
using OemBillModels = ZendeVio.Admin.Models.Oem.Report.OemBill;
using RepairHistoryModels = ZendeVio.Admin.Models.ReportService.RepairHistory;
using MaintenanceModels = ZendeVio.Admin.Models.Report.Maintenance;
using Market = ZendeVio.Core.Entities.Market;


namespace ZendeVio.Admin.WebApi;

public partial class OemController : BaseApiController
{
    #region Print Report
    /// <summary>
    /// Writes the repair-fee statement in this order: fixed header rows, a merged title, the market
    /// header, column headings, one row per item, a total row and a timestamp row. rowIdx always
    /// holds the last row written, so each section increments it before creating its row.
    /// </summary>
    private async Task SetRepairSheet(XSSFWorkbook xssfworkbook, OemBillModels.Query postBody, List<OemBillModels.RepairItem> ltRes, Market market)
    {
        Velvevio.Debug.AppendLog("==== SetRepairSheet ====", true);

        // The year is shown as the ROC (Minguo) year. For example, a StartDate in March 2024 gives
        // the sheet name "113.03維修費".
        string sheetName = (postBody.StartDate.Year - 1911) + "." + postBody.StartDate.Month.ToString("00") + "維修費";
        ISheet sheet1 = xssfworkbook.CreateSheet(sheetName);

        List<ItemsTitle> cols = new List<ItemsTitle>
        {
            new ItemsTitle {Name ="維修日", Width = 15},
            new ItemsTitle {Name ="產編", Width = 20},
            new ItemsTitle {Name = "維修品項", Width = 30},
            new ItemsTitle {Name ="產品狀態", Width = 20},
            new ItemsTitle {Name = "維修金額", Width = 10},
            new ItemsTitle {Name = "備註", Width = 50},
        };
        for (int c = 0; c < cols.Count; c++)
        {
            // SetColumnWidth takes units of 1/256 of a character width, so a Width of 15 becomes
            // 3840.
            sheet1.SetColumnWidth(c, 256 * cols[c].Width);
        }

        int rowIdx = 0;
        // SetFixHeader returns the index of the last row it used, so the increment puts the title
        // on the next free row.
        rowIdx = await _reportHelperService.SetFixHeader(sheet1, rowIdx);
        rowIdx++;
        XSSFCellStyle ondCellStyle = Velvevio.ExcelUtil.HeaderCellStyle(sheet1, HorizontalAlignment.Center, NPOI.SS.UserModel.IndexedColors.White.Index, 14, -1, true, NPOI.SS.UserModel.BorderStyle.None, NPOI.SS.UserModel.BorderStyle.None, NPOI.SS.UserModel.BorderStyle.None, NPOI.SS.UserModel.BorderStyle.None, NPOI.SS.UserModel.VerticalAlignment.Distributed);
        IRow row = sheet1.CreateRow(rowIdx);
        // The title is merged across columns 0 to 5 with a height of 20. The month is not
        // zero-padded here, so March gives "3月份維修費對帳單".
        Velvevio.ExcelUtil.SetCell(sheet1, row, ondCellStyle, postBody.StartDate.Month.ToString()+ "月份維修費對帳單", 0, true, rowIdx, rowIdx, 0, cols.Count - 1, null, 20);

        #region 廠商表頭
        // rowIdx is passed by ref, so the market header advances the shared row counter itself;
        // the increment below then starts the heading row after it.
        _reportHelperService.SetMarketHeader(sheet1, ref rowIdx, ondCellStyle, market, null, 0, cols.Count - 1);
        #endregion

        rowIdx++;
        var oddColor = NPOI.SS.UserModel.IndexedColors.White.Index;
        var evenColor = NPOI.SS.UserModel.IndexedColors.Grey50Percent.Index;
        var borderStyle = NPOI.SS.UserModel.BorderStyle.Thin;
        // The same variable is reused with a grey fill and thin borders on all sides for the
        // column-heading row.
        ondCellStyle = Velvevio.ExcelUtil.HeaderCellStyle(sheet1, HorizontalAlignment.Center, evenColor, 12, oddColor, true, borderStyle, borderStyle, borderStyle, borderStyle, NPOI.SS.UserModel.VerticalAlignment.Distributed);
        row = sheet1.CreateRow(rowIdx);
        for (int c = 0; c < cols.Count; c++)
        {
            Velvevio.ExcelUtil.SetCell(sheet1, row, ondCellStyle, cols[c].Name, c, false, 0, 0, 0, 0, null, 16);
        }

        // 内容
        IDataFormat format = xssfworkbook.CreateDataFormat();

        // With a null or empty list the sheet stops after the column headings, and no total or
        // timestamp row is written.
        if (ltRes != null && ltRes.Count > 0)
        {
            XSSFCellStyle oddStyle = Velvevio.ExcelUtil.BodyCellStyle(sheet1, HorizontalAlignment.Left, 0, 12, -1, false, borderStyle, borderStyle, borderStyle, borderStyle);
            XSSFCellStyle oddStyle_center = Velvevio.ExcelUtil.BodyCellStyle(sheet1, HorizontalAlignment.Center, 0, 12, -1, false, borderStyle, borderStyle, borderStyle, borderStyle);
            XSSFCellStyle oddStyle_right = Velvevio.ExcelUtil.BodyCellStyle(sheet1, HorizontalAlignment.Right, 0, 12, -1, false, borderStyle, borderStyle, borderStyle, borderStyle);
            XSSFCellStyle oddStyle_number = Velvevio.ExcelUtil.BodyNumericCellStyle(format, "#,##0", sheet1, false, borderStyle, borderStyle, borderStyle, borderStyle);
            decimal sum = 0;
            foreach (var itm in ltRes.ToList())
            {
                //Body
                rowIdx++;
                sheet1.CreateRow(rowIdx);
                row = sheet1.GetRow(rowIdx);
                int colIdx = 0;

                // The cells are written in the same order as cols; reordering cols without
                // reordering these calls would put values under the wrong headings.
                Velvevio.ExcelUtil.SetCell(sheet1, row, oddStyle, itm.RepaireDate.ToString("yyyy-MM-dd"), colIdx, false, 0, 0, 0, 0, null, 16);
                colIdx++;
                Velvevio.ExcelUtil.SetCell(sheet1, row, oddStyle, itm.PropertyNo, colIdx, false, 0, 0, 0, 0, null, 16);
                colIdx++;
                Velvevio.ExcelUtil.SetCell(sheet1, row, oddStyle, itm.Items, colIdx, false, 0, 0, 0, 0, null, 16);
                colIdx++;
                Velvevio.ExcelUtil.SetCell(sheet1, row, oddStyle, itm.RepairingStatusString, colIdx, false, 0, 0, 0, 0, null, 16);
                colIdx++;
                // Cost is written as a numeric cell formatted "#,##0" and is added into sum for
                // the total row.
                Velvevio.ExcelUtil.SetCell(sheet1, row, oddStyle_number, itm.Cost, colIdx, false, 0, 0, 0, 0, CellType.Numeric, 16);
                sum += itm.Cost;
                colIdx++;
                Velvevio.ExcelUtil.SetCell(sheet1, row, oddStyle, itm.Memo, colIdx, false, 0, 0, 0, 0, null, 16);
            }

            rowIdx++;
            sheet1.CreateRow(rowIdx);
            row = sheet1.GetRow(rowIdx);
            XSSFCellStyle summaryCellStyle = Velvevio.ExcelUtil.BodyCellStyle(sheet1, HorizontalAlignment.Right, 0, 12, -1, true, BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None);
            XSSFCellStyle summaryCellStyle_number = Velvevio.ExcelUtil.BodyNumericCellStyle(format, "$#,##0", sheet1, true, BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None);

            // The label is merged across columns 0 to 3 so that the total in column 4 sits under
            // 維修金額. Column 5 gets an empty cell in the same style.
            Velvevio.ExcelUtil.SetCell(sheet1, row, summaryCellStyle, "合計總額", 0, true, rowIdx, rowIdx, 0, 3, null, 25);
            Velvevio.ExcelUtil.SetCell(sheet1, row, summaryCellStyle_number, sum, 4, false, 0, 0, 0, 0, CellType.Numeric, 25);
            Velvevio.ExcelUtil.SetCell(sheet1, row, summaryCellStyle, "", 5, false, 0, 0, 0, 0, null, 25);
            rowIdx++;
            sheet1.CreateRow(rowIdx);
            row = sheet1.GetRow(rowIdx);
            ondCellStyle = Velvevio.ExcelUtil.BodyCellStyle(sheet1, HorizontalAlignment.Right, 0, 10, -1, false, BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None);
            // The timestamp uses the server's local time and is merged across all six columns.
            Velvevio.ExcelUtil.SetCell(sheet1, row, ondCellStyle, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " 製表", 0, true, rowIdx, rowIdx, 0, cols.Count - 1, null, 20);
        }
    }
    
    /// <summary>
    /// Builds the shipping-fee invoice sheet. The service computes the InvoiceObj, each line is
    /// copied into a ListItem (ProductName goes to Item), and the subtotal, tax and total are
    /// passed through unchanged.
    /// </summary>
    private async Task SetShipmentInvoiceSheet(XSSFWorkbook xssfworkbook, OemBillModels.Query postBody, List<OemBillModels.ResultItem> ltRes, Market market)
    {
        Velvevio.Debug.AppendLog("==== SetShipmentInvoiceSheet ====", true);

        InvoiceObj invoiceObj = _oemService.GetShipmentBillInvoiceObj(ltRes, market);
        InvoiceSheet invoiceSheet = new InvoiceSheet
        {
            ApplyDate = invoiceObj.ApplyDate,
            Buyer = invoiceObj.Buyer,
            List = invoiceObj.List.Select(o => new ListItem
            {
                ModelNo = o.ModelNo,
                Item = o.ProductName,
                Qty = o.Qty,
                UnitPrice = o.UnitPrice,
                Subtotal = o.Subtotal
            }).ToList(),
            Subtotal = invoiceObj.Subtotal,
            TotalTax = invoiceObj.TotalTax,
            TotalAmt = invoiceObj.TotalAmt
        };

        string invoiceDate = postBody.StartDate.AddMonths(1).ToString("yyyyMM");
        // For a StartDate in March 2024 this gives "113.03運費銷貨單".
        string sheetName = (postBody.StartDate.Year - 1911).ToString() + "." + postBody.StartDate.Month.ToString("00") + "運費銷貨單";

        // SetInvoiceSheet adds the sheet to the same workbook, so its position follows the order
        // in which the callers invoke these builders.
        await _reportHelperService.SetInvoiceSheet(xssfworkbook, invoiceSheet, sheetName);
    }

    /// <summary>
    /// Builds the cleaning-fee invoice sheet the same way as the shipping one, using
    /// GetCleanBillInvoiceObj.
    /// </summary>
    private async Task SetCleanInvoiceSheet(XSSFWorkbook xssfworkbook, OemBillModels.Query postBody, List<OemBillModels.ResultItem> ltRes, Market market)
    {
        Velvevio.Debug.AppendLog("==== SetCleanInvoiceSheet ====", true);

        InvoiceObj invoiceObj = _oemService.GetCleanBillInvoiceObj(ltRes, market);

        List<ListItem> ltListItem = new List<ListItem>();
        // A null or empty invoice list yields an empty item list here instead of reaching the
        // loop.
        if (invoiceObj.List != null && invoiceObj.List.Count > 0)
        {
            foreach (var o in invoiceObj.List)
            {
                ListItem listItem = new ListItem
                {
                    ModelNo = o.ModelNo,
                    Item = o.ProductName,
                    Qty = o.Qty,
                    UnitPrice = o.UnitPrice,
                    Subtotal = o.Subtotal
                };
                ltListItem.Add(listItem);
            }
        }

        InvoiceSheet invoiceSheet = new InvoiceSheet
        {
            ApplyDate = invoiceObj.ApplyDate,
            Buyer = invoiceObj.Buyer,
            List = ltListItem,
            Subtotal = invoiceObj.Subtotal,
            TotalTax = invoiceObj.TotalTax,
            TotalAmt = invoiceObj.TotalAmt
        };

        string invoiceDate = postBody.StartDate.AddMonths(1).ToString("yyyyMM");
        // For a StartDate in March 2024 this gives "113.03清潔費銷貨單".
        string sheetName = (postBody.StartDate.Year - 1911).ToString() + "." + postBody.StartDate.Month.ToString("00") + "清潔費銷貨單";

        await _reportHelperService.SetInvoiceSheet(xssfworkbook, invoiceSheet, sheetName);
    
    }

    /// <summary>
    /// Builds the repair-fee invoice sheet from repair items rather than result items, using
    /// GetRepairBillInvoiceObj.
    /// </summary>
    private async Task SetRepairInvoiceSheet(XSSFWorkbook xssfworkbook, OemBillModels.Query postBody, List<OemBillModels.RepairItem> ltRes, Market market)
    {
        Velvevio.Debug.AppendLog("==== SetRepairInvoiceSheet ====", true);

        InvoiceObj invoiceObj = _oemService.GetRepairBillInvoiceObj(ltRes, market);

        InvoiceSheet invoiceSheet = new InvoiceSheet
        {
            ApplyDate = invoiceObj.ApplyDate,
            Buyer = invoiceObj.Buyer,
            List = invoiceObj.List.Select(o => new ListItem
            {
                ModelNo = o.ModelNo,
                Item = o.ProductName,
                Qty = o.Qty,
                UnitPrice = o.UnitPrice,
                Subtotal = o.Subtotal
            }).ToList(),
            Subtotal = invoiceObj.Subtotal,
            TotalTax = invoiceObj.TotalTax,
            TotalAmt = invoiceObj.TotalAmt
        };

        string invoiceDate = postBody.StartDate.AddMonths(1).ToString("yyyyMM");
        // For a StartDate in March 2024 this gives "113.03維修費銷貨單".
        string sheetName = (postBody.StartDate.Year - 1911).ToString() + "." + postBody.StartDate.Month.ToString("00") + "維修費銷貨單";

        await _reportHelperService.SetInvoiceSheet(xssfworkbook, invoiceSheet, sheetName);
    }

    #endregion

    /// <summary>
    /// Returns one page of the OEM repair and cleaning history. Either of the two listed permission
    /// codes grants access.
    /// </summary>
    [AdminAuthorizeFilter(Code.代工_輔具清消維修記錄,Code.系統管理員)]
    [HttpPost]
    public async Task<object> GetRepairHistory([FromBody] RepairHistoryModels.Query postBody)
    {
        Velvevio.Debug.AppendLog("=================================== OemController.GetRepairHistory ====================================", true);
        try
        {
            // A MarketId of -1 is replaced by the market that CheckAndGetMemberMarketId returns
            // for the current admin, before the query is built.
            if (postBody.MarketId == -1)
            {
                postBody.MarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            }

            IOrderedQueryable<RepairHistoryModels.ResultItem> query = _reportService.OemRepairHistoryQuery(postBody);

            // The count runs synchronously on the unpaged query, so total covers every page.
            int total = query.Count();
            // CurrentPage is 1-based: with PageSize 20, page 3 skips 40 rows and takes 20.
            List<RepairHistoryModels.ResultItem> ltQ = await query
                            .Skip(postBody.PageSize * (postBody.CurrentPage - 1))
                            .Take(postBody.PageSize)
                            .ToListAsync();
            List<RepairHistoryModels.ResultItem> ltRes = ltQ;

            // Only the rows of the current page go through GetOemRepairHistoryList, so any extra
            // lookups it does are limited to this page.
            ltRes = await _reportService.GetOemRepairHistoryList(ltRes);

            // The page of items is wrapped with the total count and the paging values for the
            // client.
            return ConvertHelper.GetPageList(ltRes, total, postBody.CurrentPage, postBody.PageSize);
        }
        catch (Exception e)
        {
            Velvevio.Debug.AppendLog(e.ToString(), true);
            // The exception is logged and then rethrown with its stack trace kept.
            throw;
        }
    }

    /// <summary>
    /// Exports the same history as GetRepairHistory but without paging. Only the
    /// system-administrator code is allowed, and every matching row is loaded.
    /// </summary>
    [AdminAuthorizeFilter(Code.系統管理員)]
    [HttpPost]
    public async Task<object> ExportStock([FromBody] RepairHistoryModels.Query postBody)
    {
        Velvevio.Debug.AppendLog("=================================== 代工_輔具清消維修記錄 (匯出報表) OemController.ExportStock ====================================", true);
        if (postBody.MarketId == -1)
        {
            postBody.MarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
        }

        XSSFWorkbook xssfworkbook = new XSSFWorkbook();

        IOrderedQueryable<RepairHistoryModels.ResultItem> query = _reportService.OemRepairHistoryQuery(postBody);
        List<RepairHistoryModels.ResultItem> ltQ = await query.ToListAsync();

        List<RepairHistoryModels.ResultItem> ltRes = ltQ;
        ltRes = await _reportService.GetOemRepairHistoryList(ltRes);

        // These are the fixed leading columns of the summary sheet; the status list from
        // OemStockStatus is passed alongside them.
        List<ItemsTitle> cols = new List<ItemsTitle>()
            {
                new ItemsTitle {Name = "產品大分類", Width = 20},
                new ItemsTitle {Name = "產品小分類", Width = 20},
                new ItemsTitle {Name = "型號", Width = 25},
                new ItemsTitle {Name = "尺寸", Width = 10},
            };
        var ltStatus = _stockService.OemStockStatus();

        // The summary sheet adds a column per status that passes the filter and has rows.
        _reportService.SetStockSummarySheet(xssfworkbook, ltRes, postBody, cols, ltStatus);

        // cols is reassigned for the detail sheet, which adds the product number, status and
        // repair cost columns.
        cols = new List<ItemsTitle>()
            {
                new ItemsTitle {Name = "產品大分類", Width = 20},
                new ItemsTitle {Name = "產品小分類", Width = 20},
                new ItemsTitle {Name = "型號", Width = 25},
                new ItemsTitle {Name = "產編", Width = 25},
                new ItemsTitle {Name = "尺寸", Width = 10},
                new ItemsTitle {Name = "狀態", Width = 25},
                new ItemsTitle {Name = "維修費用", Width = 12},
            };
        _reportService.SetStockListSheet(xssfworkbook, ltRes, cols);

        var ms = new MemoryStream();
        // Passing false lets the workbook close the stream after writing; MemoryStream.ToArray
        // still returns the bytes after the stream is closed.
        xssfworkbook.Write(ms, false);
        // The Chinese base name is URL-encoded for the download header, and a yyyyMMddHHmmss
        // timestamp is appended to it.
        var filename = HttpUtility.UrlEncode("輔具清消維修記錄", Encoding.UTF8) + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xlsx";

        // The bytes are returned with the Office Open XML spreadsheet MIME type so the browser
        // saves them as .xlsx.
        return File(ms.ToArray(), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", filename);
    }

    /// <summary>
    /// Returns maintenance statistics by loading the OEM maintenance log items for the query and
    /// then building the response from the query and those items.
    /// </summary>
    [AdminAuthorizeFilter(Code.代工_輔具清消維修統計)]
    [HttpPost]
    public async Task<object> GetMaintenance([FromBody] MaintenanceModels.Query postBody)
    {
        Velvevio.Debug.AppendLog("=================================== ReportController.GetMaintenance ====================================", true);

        var ltRes = await _reportService.GetOemMaintenancesLogItems(postBody);
        return _reportService.GetMaintenance(postBody, ltRes);
    }
}
