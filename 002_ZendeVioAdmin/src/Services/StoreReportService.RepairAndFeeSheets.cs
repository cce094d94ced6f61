/*
 * Fills an NPOI workbook with one month's store report sheets: two itemised statements, one for
 * repair fees and one for consumable fees, and two invoice sheets built from rental rows. Every
 * method first picks a report month from the query and uses it in the sheet name. The two
 * statement methods write their header block through _reportHelperService.SetFixHeader and
 * SetMarketHeader, then a column-header row, one row per item and a closing total row. A single
 * row counter is passed along these steps so each one starts on the next free row. The invoice
 * methods turn the results of GetRentalInvoiceObj or GetAdditionInvoiceObj into an InvoiceSheet
 * and pass it to _reportHelperService.SetInvoiceSheet together with the sheet name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.Export;
using static ZendeVio.Admin.Models.Report.Store;
using static ZendeVio.Admin.Models.Report.Store.Result;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Velvevio;
using Market = ZendeVio.Core.Entities.Market;
using Store = ZendeVio.Core.Entities.Store;

namespace ZendeVio.Admin.Services;

public partial class StoreReportService : IStoreReportService
{
    /// <summary>
    /// 維修費表格
    /// </summary>
    /// <param name="xssfworkbook"></param>
    /// <param name="postBody">查詢條件</param>
    /// <param name="ltRes">查詢結果</param>
    /// <param name="market"></param>
    /// <param name="store"></param>
    /// <returns></returns>
    private async Task SetRepairingSheet(XSSFWorkbook xssfworkbook, Query postBody, List<RepairingItem> ltRes,
        Market market, Store store)
    {
        Debug.AppendLog("==== SetFreightageSheet ====", true);

        // Picks the month the sheet is labelled with. The checks run in order and each later value
        // overwrites the earlier one, so VerifiedMon beats EndDateFrom, which beats StartDateFrom.
        // A value equal to DateTime.MinValue counts as unset. If none is set the date stays
        // DateTime.MinValue (year 1, January).
        var reportDate = DateTime.MinValue;
        if (postBody.StartDateFrom.HasValue && postBody.StartDateFrom > DateTime.MinValue)
            reportDate = postBody.StartDateFrom.Value;

        if (postBody.EndDateFrom.HasValue && postBody.EndDateFrom > DateTime.MinValue)
            reportDate = postBody.EndDateFrom.Value;

        if (postBody.VerifiedMon.HasValue && postBody.VerifiedMon > DateTime.MinValue)
            reportDate = postBody.VerifiedMon.Value;

        // Turns the year into a Republic of China year by subtracting 1911 and pads the month to
        // two digits. For example, 2024-03-15 gives "113.03" followed by the sheet suffix. With no
        // date the prefix becomes "-1910.01". NPOI rejects a second sheet with the same name in
        // one workbook.
        var sheetName = (reportDate.Year - 1911) + "." +
                        reportDate.Month.ToString("00") + "維修費";
        var sheet = xssfworkbook.CreateSheet(sheetName);
        // Column definitions in display order. The list index is the column index used for the
        // widths and header cells. The body loop writes its cells in this same order, and the
        // total row uses fixed indexes 0–7. Adding or moving an entry here therefore needs
        // matching changes in both places.
        var cols = new List<ItemsTitle>
        {
            new()
            {
                Name = "承租人",
                Width = 20
            },
            new()
            {
                Name = "使用人",
                Width = 20
            },
            new()
            {
                Name = "狀態",
                Width = 15
            },
            new()
            {
                Name = "維修日期",
                Width = 15
            },
            new()
            {
                Name = "費用",
                Width = 10
            },
            new()
            {
                Name = "說明",
                Width = 40
            },
            new()
            {
                Name = "付款日期",
                Width = 15
            },
            new()
            {
                Name = "訂單編號",
                Width = 25
            }
        };
        // NPOI measures column width in 1/256 of a character, so Width 20 becomes 5120 units,
        // about twenty characters wide.
        for (var i = 0; i < cols.Count; i++)
            sheet.SetColumnWidth(i, 256 * cols[i].Width);

        //表頭
        var row = 0;
        // SetFixHeader writes the common top block from row 0 and returns the row it reached. The
        // increment then moves to the next free row for the title.
        row = await _reportHelperService.SetFixHeader(sheet, row);
        row++;
        var topHeaderStyle = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center,
            IndexedColors.White.Index, 14, -1, true, BorderStyle.None, BorderStyle.None, BorderStyle.None,
            BorderStyle.None);
        sheet.CreateRow(row);
        var contentRow = sheet.GetRow(row);
        // The title shows the month without padding, so month 3 gives "3月份…". It spans from column
        // 0 to cols.Count - 1, which is 0–7 here, so it covers the full table width.
        ExcelUtil.SetCell(sheet, contentRow, topHeaderStyle, $"{reportDate.Month}月份維修費對帳單",
            0, true, row, row, 0, cols.Count - 1, null, 20);

        // SetMarketHeader takes row by ref and advances it past the market and store lines it
        // writes. The increment that follows lands below them.
        _reportHelperService.SetMarketHeader(sheet, ref row, topHeaderStyle, market, store, 0,
            cols.Count - 1);

        row++;
        var topColor = IndexedColors.White.Index;
        var bottomColor = IndexedColors.Grey50Percent.Index;
        var border = BorderStyle.Thin;
        var headerStyle = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center,
            bottomColor, 12, topColor, true, border, border, border, border);
        sheet.CreateRow(row);
        contentRow = sheet.GetRow(row);
        for (var index = 0; index < cols.Count; index++)
            ExcelUtil.SetCell(sheet, contentRow, headerStyle, cols[index].Name, index, false);

        // A null or empty result still leaves the title and column headers on the sheet. The
        // method then returns before any body rows or the total row are written.
        if (ltRes is not {Count: > 0})
            return;

        // Body styles are built once here and shared by every row. The alignment comes from the
        // HorizontalAlignment argument, so rightContentStyle is centre-aligned; it is the style
        // used for the date cells.
        var contentStyle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Left,
            0, 12, -1, false, border, border, border, border);
        var rightContentStyle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Center,
            0, 12, -1, false, border, border, border, border);
        var leftContentStyle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 12,
            -1,
            false, border, border, border, border);
        var dataFormat = xssfworkbook.CreateDataFormat();
        // "$#,##0" shows whole amounts with thousands separators. A fee of 1234.5 displays as
        // $1,235, while the cell keeps the full decimal value.
        var numericStyle = ExcelUtil.BodyNumericCellStyle(dataFormat, "$#,##0", sheet, false,
            BorderStyle.Thin, BorderStyle.Thin, BorderStyle.Thin, BorderStyle.Thin);
        // Running sum of the exact decimal fees, not the rounded values shown in the cells. It is
        // written into the total row after the loop.
        decimal totalFee = 0;
        // ToList iterates over a copy of the result list.
        foreach (var item in ltRes.ToList())
        {
            row++;
            sheet.CreateRow(row);
            contentRow = sheet.GetRow(row);

            // checkIndex restarts at 0 for each row and goes up by one after each cell, so the
            // eight cells land in columns 0–7 in the same order as cols.
            var checkIndex = 0;
            ExcelUtil.SetCell(sheet, contentRow, contentStyle, item.TenantName, checkIndex,
                false);
            checkIndex++;
            ExcelUtil.SetCell(sheet, contentRow, contentStyle, item.DeliveryReceiver, checkIndex,
                false);
            checkIndex++;
            ExcelUtil.SetCell(sheet, contentRow, contentStyle, item.PaymentStatusString,
                checkIndex, false);
            checkIndex++;
            // The repair date is written as yyyy-MM-dd text rather than as a date-typed cell. It
            // needs RepaireDate to have a value, because .Value on an empty nullable throws
            // InvalidOperationException.
            ExcelUtil.SetCell(sheet, contentRow, rightContentStyle,
                item.RepaireDate.Value.ToString("yyyy-MM-dd"), checkIndex,
                false);
            checkIndex++;
            // The fee is passed with CellType.Numeric so it stays a number that Excel can format
            // and sum, not text.
            ExcelUtil.SetCell(sheet, contentRow, numericStyle, item.Fee, checkIndex, false,
                0, 0, 0, 0,
                CellType.Numeric);
            totalFee += item.Fee;
            checkIndex++;
            ExcelUtil.SetCell(sheet, contentRow, contentStyle, item.Description, checkIndex,
                false);
            checkIndex++;
            // An item with no payment date shows "--" in the payment-date column instead of an
            // empty cell.
            if (!item.PaymentDatetime.HasValue)
            {
                ExcelUtil.SetCell(sheet, contentRow, rightContentStyle, "--", checkIndex,
                    false);
            }
            else
            {
                ExcelUtil.SetCell(sheet, contentRow, rightContentStyle,
                    item.PaymentDatetime.Value.ToString("yyyy-MM-dd"), checkIndex,
                    false);
            }

            checkIndex++;
            ExcelUtil.SetCell(sheet, contentRow, contentStyle, item.OrderNum, checkIndex,
                false);
        }

        // The total row sits directly under the last item. Its label is merged over columns 0–3 so
        // the amount at column 4 lines up under the fee column. For example, fees of 1200 and 800
        // show $2,000.
        row++;
        sheet.CreateRow(row);
        contentRow = sheet.GetRow(row);
        var lastContentStyle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right,
            0, 12, -1, true);
        var lastNumericStyle = ExcelUtil.BodyNumericCellStyle(dataFormat, "$#,##0", sheet, true);
        ExcelUtil.SetCell(sheet, contentRow, lastContentStyle, "應收帳款總額", 0, true, row,
            row, 0, 3,
            null, 25);
        ExcelUtil.SetCell(sheet, contentRow, lastNumericStyle, totalFee, 4, false, 0, 0, 0, 0,
            CellType.Numeric, 25);
        // Cells 5–7 are written empty but with the total-row style, so the whole row through the
        // last column is styled the same way.
        ExcelUtil.SetCell(sheet, contentRow, lastContentStyle, "", 5, false, 0, 0, 0, 0, null,
            25);
        ExcelUtil.SetCell(sheet, contentRow, lastContentStyle, "", 6, false, 0, 0, 0, 0, null,
            25);
        ExcelUtil.SetCell(sheet, contentRow, lastContentStyle, "", 7, false, 0, 0, 0, 0, null,
            25);
    }

    /// <summary>
    /// 耗材費表格
    /// </summary>
    /// <param name="xssfworkbook"></param>
    /// <param name="postBody">查詢條件</param>
    /// <param name="ltRes">查詢結果</param>
    /// <param name="market"></param>
    /// <param name="store"></param>
    /// <returns></returns>
    private async Task SetConsumableFeeSheet(XSSFWorkbook xssfworkbook, Query postBody,
        List<ConsumableFeeItem> ltRes,
        Market market, Store store)
    {
        Debug.AppendLog("==== SetConsumableFeeSheet ====", true);

        // Same month rule as the repair sheet: VerifiedMon wins, then EndDateFrom, then
        // StartDateFrom, and the default is DateTime.MinValue.
        var reportDate = DateTime.MinValue;
        if (postBody.StartDateFrom.HasValue && postBody.StartDateFrom > DateTime.MinValue)
            reportDate = postBody.StartDateFrom.Value;

        if (postBody.EndDateFrom.HasValue && postBody.EndDateFrom > DateTime.MinValue)
            reportDate = postBody.EndDateFrom.Value;

        if (postBody.VerifiedMon.HasValue && postBody.VerifiedMon > DateTime.MinValue)
            reportDate = postBody.VerifiedMon.Value;

        // For example, November 2023 gives the prefix "112.11".
        var sheetName = (reportDate.Year - 1911) + "." +
                        reportDate.Month.ToString("00") + "耗材費";
        var sheet = xssfworkbook.CreateSheet(sheetName);
        // Eleven columns. The body loop writes them in this order, and the total row relies on
        // indexes 8, 9 and 10, so any reordering must be mirrored there.
        var cols = new List<ItemsTitle>
        {
            new()
            {
                Name = "對帳月份",
                Width = 12
            },
            new()
            {
                Name = "項目",
                Width = 25
            },
            new()
            {
                Name = "座寬",
                Width = 10
            },
            new()
            {
                Name = "承租人",
                Width = 20
            },
            new()
            {
                Name = "使用人",
                Width = 20
            },
            new()
            {
                Name = "門市",
                Width = 20
            },
            new()
            {
                Name = "起始日/建立日",
                Width = 15
            },
            new()
            {
                Name = "數量",
                Width = 10
            },
            new()
            {
                Name = "金額",
                Width = 12
            },
            new()
            {
                Name = "小計金額",
                Width = 12
            },
            new()
            {
                Name = "訂單編號",
                Width = 25
            }
        };
        for (var i = 0; i < cols.Count; i++)
            sheet.SetColumnWidth(i, 256 * cols[i].Width);

        //表頭
        var row = 0;
        row = await _reportHelperService.SetFixHeader(sheet, row);
        row++;
        var topHeaderStyle = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center,
            IndexedColors.White.Index, 14, -1, true, BorderStyle.None, BorderStyle.None, BorderStyle.None,
            BorderStyle.None);
        sheet.CreateRow(row);
        var contentRow = sheet.GetRow(row);
        // The title is merged over columns 0–10 so it spans all eleven columns.
        ExcelUtil.SetCell(sheet, contentRow, topHeaderStyle, $"{reportDate.Month}月份耗材費對帳單",
            0, true, row,
            row, 0, cols.Count - 1, null, 20);

        _reportHelperService.SetMarketHeader(sheet, ref row, topHeaderStyle, market, store, 0,
            cols.Count - 1);

        row++;
        var topColor = IndexedColors.White.Index;
        var bottomColor = IndexedColors.Grey50Percent.Index;
        var border = BorderStyle.Thin;
        var headerStyle = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center,
            bottomColor, 12, topColor, true, border, border, border, border);
        sheet.CreateRow(row);
        contentRow = sheet.GetRow(row);
        for (var index = 0; index < cols.Count; index++)
            ExcelUtil.SetCell(sheet, contentRow, headerStyle, cols[index].Name, index, false);

        // With no items the sheet ends after the column headers and has no total row.
        if (ltRes is not {Count: > 0})
            return;

        var contentStyle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Left,
            0, 12, -1, false, border,
            border, border, border);
        var rightContentStyle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Center,
            0, 12, -1, false, border,
            border, border, border);
        var leftContentStyle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 12,
            -1,
            false, border, border, border, border);
        var dataFormat = xssfworkbook.CreateDataFormat();
        // Quantity uses "#,##0" without a currency sign. Unit fee and subtotal use "$#,##0".
        var numericStyle = ExcelUtil.BodyNumericCellStyle(dataFormat, "#,##0", sheet, false,
            BorderStyle.Thin, BorderStyle.Thin, BorderStyle.Thin, BorderStyle.Thin);
        var numeric2Style = ExcelUtil.BodyNumericCellStyle(dataFormat, "$#,##0", sheet, false,
            BorderStyle.Thin, BorderStyle.Thin, BorderStyle.Thin, BorderStyle.Thin);
        // Sums each item's Subtotal as given rather than recomputing quantity times fee. Two rows
        // with subtotals 300 and 450 give a total of 750.
        decimal subTotal = 0;
        foreach (var item in ltRes.ToList())
        {
            row++;
            sheet.CreateRow(row);
            contentRow = sheet.GetRow(row);

            var checkIndex = 0;
            // A missing VerifiedMonth or Date becomes an empty string rather than a null cell
            // value. The month is shown as yyyy-MM.
            ExcelUtil.SetCell(sheet, contentRow, rightContentStyle,
                item.VerifiedMonth?.ToString("yyyy-MM") ?? "", checkIndex, false);
            checkIndex++;
            ExcelUtil.SetCell(sheet, contentRow, contentStyle, item.ProductCode, checkIndex,
                false);
            checkIndex++;
            ExcelUtil.SetCell(sheet, contentRow, contentStyle, item.SeatWidthAttrName ?? "",
                checkIndex, false);
            checkIndex++;
            ExcelUtil.SetCell(sheet, contentRow, contentStyle, item.TenantName, checkIndex,
                false);
            checkIndex++;
            ExcelUtil.SetCell(sheet, contentRow, contentStyle, item.DeliveryReceiver, checkIndex,
                false);
            checkIndex++;
            ExcelUtil.SetCell(sheet, contentRow, contentStyle, item.OwnerStoreName, checkIndex,
                false);
            checkIndex++;
            ExcelUtil.SetCell(sheet, contentRow, rightContentStyle,
                item.Date?.ToString("yyyy-MM-dd") ?? "", checkIndex, false);
            checkIndex++;
            ExcelUtil.SetCell(sheet, contentRow, numericStyle, item.Qty, checkIndex, false,
                0, 0, 0, 0, CellType.Numeric);
            checkIndex++;
            ExcelUtil.SetCell(sheet, contentRow, numeric2Style, item.Fee, checkIndex, false,
                0, 0, 0, 0, CellType.Numeric);
            checkIndex++;
            ExcelUtil.SetCell(sheet, contentRow, numeric2Style, item.Subtotal, checkIndex,
                false,
                0, 0, 0, 0, CellType.Numeric);
            // Only Subtotal feeds the total; the Fee column is display-only.
            subTotal += item.Subtotal;
            checkIndex++;
            ExcelUtil.SetCell(sheet, contentRow, contentStyle, item.OrderNum, checkIndex,
                false);
        }

        row++;
        sheet.CreateRow(row);
        contentRow = sheet.GetRow(row);
        var lastContentStyle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right,
            0, 12, -1, true);
        var lastNumericStyle = ExcelUtil.BodyNumericCellStyle(dataFormat, "$#,##0", sheet, true);
        // The label is merged over columns 0–8, which puts the amount at column 9, the 小計金額
        // column. Column 10 is filled with an empty styled cell so the row is styled across all
        // eleven columns.
        ExcelUtil.SetCell(sheet, contentRow, lastContentStyle, "應收帳款總額", 0, true, row,
            row, 0, 8,
            null, 25);
        ExcelUtil.SetCell(sheet, contentRow, lastNumericStyle, subTotal, 9, false, 0, 0, 0, 0,
            CellType.Numeric, 25);
        ExcelUtil.SetCell(sheet, contentRow, lastContentStyle, "", 10, false, 0, 0, 0, 0, null,
            25);
    }

    /// <summary>
    /// 租賃銷貨表
    /// </summary>
    /// <param name="xssfworkbook"></param>
    /// <param name="postBody">查詢條件</param>
    /// <param name="ltAllRentals">查詢結果</param>
    /// <param name="market"></param>
    /// <param name="store"></param>
    /// <returns></returns>
    private async Task SetRentalInvoiceSheet(XSSFWorkbook xssfworkbook, Query postBody,
        List<VStoreRentalReport> ltAllRentals, Market market, Store store)
    {
        Debug.AppendLog("==== SetRentalInvoiceSheet ====", true);

        // Builds the invoice from all rental rows. The header fields and totals are copied as they
        // are, not recalculated here. Each line is mapped to a ListItem, with ProductName going
        // into Item.
        var invoiceObj = GetRentalInvoiceObj(ltAllRentals, market, store);
        var invoiceData = new InvoiceSheet
        {
            ApplyDate = invoiceObj.ApplyDate,
            Buyer = invoiceObj.Buyer,
            List = invoiceObj.List.Select(o => new ListItem
            {
                ModelNo = o.ModelNo, Item = o.ProductName, Qty = o.Qty, UnitPrice = o.UnitPrice, Subtotal = o.Subtotal
            }).ToList(),
            Subtotal = invoiceObj.Subtotal,
            TotalTax = invoiceObj.TotalTax,
            TotalAmt = invoiceObj.TotalAmt
        };

        // Same month rule as the statement sheets; the result is used only for the sheet name.
        var reportDate = DateTime.MinValue;
        if (postBody.StartDateFrom.HasValue && postBody.StartDateFrom > DateTime.MinValue)
            reportDate = postBody.StartDateFrom.Value;

        if (postBody.EndDateFrom.HasValue && postBody.EndDateFrom > DateTime.MinValue)
            reportDate = postBody.EndDateFrom.Value;

        if (postBody.VerifiedMon.HasValue && postBody.VerifiedMon > DateTime.MinValue)
            reportDate = postBody.VerifiedMon.Value;

        // This method does not create the sheet itself. SetInvoiceSheet receives the name, for
        // example "113.03租賃銷貨單", and builds the sheet from invoiceData.
        var sheetName = (reportDate.Year - 1911) + "." + reportDate.Month.ToString("00") + "租賃銷貨單";
        await _reportHelperService.SetInvoiceSheet(xssfworkbook, invoiceData, sheetName);
    }

    /// <summary>
    /// 加購銷貨表
    /// </summary>
    /// <param name="xssfworkbook"></param>
    /// <param name="postBody">查詢條件</param>
    /// <param name="ltAllRentals">查詢結果</param>
    /// <returns></returns>
    private async Task SetAdditionInvoiceSheet(XSSFWorkbook xssfworkbook, Query postBody,
        List<VStoreRentalReport> ltAllRentals, Market market, Store store)
    {
        Debug.AppendLog("==== SetAdditionInvoiceSheet ====", true);

        // Same steps as the rental invoice, but the data comes from GetAdditionInvoiceObj over the
        // same rental rows.
        var invoiceObj = GetAdditionInvoiceObj(ltAllRentals, market, store);
        var invoiceData = new InvoiceSheet
        {
            ApplyDate = invoiceObj.ApplyDate,
            Buyer = invoiceObj.Buyer,
            List = invoiceObj.List.Select(o => new ListItem
            {
                ModelNo = o.ModelNo, Item = o.ProductName, Qty = o.Qty, UnitPrice = o.UnitPrice, Subtotal = o.Subtotal
            }).ToList(),
            Subtotal = invoiceObj.Subtotal,
            TotalTax = invoiceObj.TotalTax,
            TotalAmt = invoiceObj.TotalAmt
        };

        var reportDate = DateTime.MinValue;
        if (postBody.StartDateFrom.HasValue && postBody.StartDateFrom > DateTime.MinValue)
            reportDate = postBody.StartDateFrom.Value;

        if (postBody.EndDateFrom.HasValue && postBody.EndDateFrom > DateTime.MinValue)
            reportDate = postBody.EndDateFrom.Value;

        if (postBody.VerifiedMon.HasValue && postBody.VerifiedMon > DateTime.MinValue)
            reportDate = postBody.VerifiedMon.Value;

        // The suffix differs from the rental invoice, so both invoice sheets for one month can
        // exist in the same workbook without a name clash.
        var sheetName = (reportDate.Year - 1911) + "." + reportDate.Month.ToString("00") + "加購銷貨單";
        await _reportHelperService.SetInvoiceSheet(xssfworkbook, invoiceData, sheetName);
    }
}
