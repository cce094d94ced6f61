/*
 * Builds four worksheets of a store statement workbook with NPOI: an itemised repair-fee ledger,
 * an itemised consumable-fee ledger, and two sales-slip sheets, one for rentals and one for add-on
 * purchases. Each method first picks a single report month from the query. VerifiedMon beats
 * EndDateFrom, which beats StartDateFrom, and the sheet name comes from that month's year minus
 * 1911 plus a two-digit month. The ledger methods share a running row index i as they write a
 * fixed header from _reportHelperService, a title row, the market and store header, a grey
 * column-name row, one row per item and a closing total row. The slip methods copy an invoice
 * object into an InvoiceSheet and let _reportHelperService.SetInvoiceSheet draw it under the
 * month-based sheet name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using ZendeVio.Admin.Models.Report.Store;
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Extensions;
using ZendeVio.Admin.Models.Export;
using ZendeVio.Admin.Models.Report.Store.Result;
using ZendeVio.Core.Entities;
using System.Linq;

namespace ZendeVio.Admin.Services
{
    public partial class StoreReportService : IStoreReportService
    {
        /// <summary>
        /// Adds the repair-fee sheet to the workbook: headers, one bordered row per RepairingItem,
        /// and a total of every Fee under the fee column. Rows are addressed by the local index i,
        /// so each block must run in the order written.
        /// </summary>
        private async Task SetRepairingSheet(XSSFWorkbook xssfworkbook, Query postBody, List<RepairingItem> ltRes, Market market, Store store)
        {
            Velvevio.Debug.AppendLog($"==== SetFreightageSheet ====", true);

            // Later checks overwrite earlier ones, so the last filled date wins. With
            // StartDateFrom 2023-03-01 and VerifiedMon 2023-05-01, reportDate ends as May 2023.
            // With none of the three set, it stays DateTime.MinValue (year 1).
            var reportDate = DateTime.MinValue;
            if (postBody.StartDateFrom != null && postBody.StartDateFrom > DateTime.MinValue)
            {
                reportDate = postBody.StartDateFrom.Value;
            }
            if (postBody.EndDateFrom != null && postBody.EndDateFrom > DateTime.MinValue)
            {
                reportDate = postBody.EndDateFrom.Value;
            }
            if (postBody.VerifiedMon != null && postBody.VerifiedMon > DateTime.MinValue)
            {
                reportDate = postBody.VerifiedMon.Value;
            }
            // May 2023 gives 2023 - 1911 = 112 and month "05", so the name is "112.05維修費".
            // DateTime.MinValue would give "-1910.01維修費".
            var sheetName = $"{(reportDate.Year - 1911)}.{(reportDate.Month.ToString("00"))}維修費";

            // NPOI rejects a sheet name the workbook already holds. The type suffix keeps this
            // sheet apart from the other three, but a second repair sheet for the same month would
            // clash.
            var sheet = xssfworkbook.CreateSheet(sheetName);

            // Column order fixes the indices used later: the fee is column 4 and the last column,
            // the order number, is 7. The total row depends on those positions.
            var cols = new List<ItemsTitle>
            {
                new ItemsTitle {Name = "承租人", Width = 20},
                new ItemsTitle {Name = "使用人", Width = 20},
                new ItemsTitle {Name = "狀態", Width = 15},                
                new ItemsTitle {Name = "維修日期", Width = 15},
                new ItemsTitle {Name = "費用", Width = 10},
                new ItemsTitle {Name = "說明", Width = 40},
                new ItemsTitle {Name = "付款日期", Width = 15},
                new ItemsTitle {Name = "訂單編號", Width = 25}
            };

            for (var col = 0; col < cols.Count; col++)
            {
                // NPOI measures column width in 1/256 of a character, so Width 20 becomes 5120
                // units, about twenty characters.
                sheet.SetColumnWidth(col, (256 * cols[col].Width));
            }

            // 表格簡易 Header
            var i = 0;
            // The fixed header starts at row 0, and its returned length becomes the running index.
            // The title then goes one row below it.
            var fixHeaderLength = await _reportHelperService.SetFixHeader(sheet, i);
            i = fixHeaderLength;

            // Set Title Row
            i++;
            var cellStyle_Title = Velvevio.ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, IndexedColors.White.Index, 14, 
                                                                -1, true, BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None, VerticalAlignment.Distributed);
            sheet.CreateRow(i);
            // The row is fetched straight after it is created so the cell helper gets the row
            // object to write into.
            var row = sheet.GetRow(i);
            // The title reads "<month>月份維修費對帳單" with an unpadded month, e.g. "5月份維修費對帳單". The true
            // flag with rows i..i and columns 0..cols.Count - 1 stretches it across all eight
            // columns.
            Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_Title, $"{reportDate.Month.ToString()}月份維修費對帳單", 0, true, i, i, 0, cols.Count - 1, null, 20);

            // i is passed by ref, so the column-name row below is placed after whatever index the
            // market and store header leaves in i.
            _reportHelperService.SetMarketHeader(sheet, ref i, cellStyle_Title, market, store, 0, cols.Count - 1);

            // Set Header Row
            i++;
            var colorFront = IndexedColors.White.Index;
            var colorBg = IndexedColors.Grey50Percent.Index;
            var bdrPosition = BorderStyle.Thin;
            // White bold text on a 50% grey fill with thin borders on all sides marks the
            // column-name row.
            var cellStyle_ColName = Velvevio.ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, colorBg, 12, colorFront, true, bdrPosition, bdrPosition, bdrPosition, bdrPosition, VerticalAlignment.Distributed);
            sheet.CreateRow(i);
            row = sheet.GetRow(i);
            for (var col = 0; col < cols.Count; col++)
            {
                Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_ColName, cols[col].Name, col, false, 0, 0, 0, 0, null, 16);
            }

            // A null or empty list stops after the column-name row: no body styles, no data rows
            // and no total row are written.
            if (ltRes != null && ltRes.Count > 0)
            {

                var cellStyle_Body = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Center,
                                                                0, 12, -1, false,
                                                                bdrPosition, bdrPosition, bdrPosition, bdrPosition);
                // Built together with the other body styles, although no cell below is given this
                // right-aligned style.
                var cellStyle_Body_NumLeftless = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right,
                                                                0, 12, -1, false,
                                                                bdrPosition, bdrPosition, bdrPosition, bdrPosition);
                var cellStyle_Body_Left = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Left,
                                                0, 12, -1, false,
                                                bdrPosition, bdrPosition, bdrPosition, bdrPosition);
                // Fees are shown with a dollar sign, thousands separators and no decimals, so
                // 12345.6 displays as $12,346 while the cell keeps the exact number.
                var cellStyle_BodyAmt = Velvevio.ExcelUtil.BodyNumericCellStyle(xssfworkbook.CreateDataFormat(),
                                                            "$#,##0",
                                                            sheet,
                                                            false,
                                                            bdrPosition, bdrPosition, bdrPosition, bdrPosition);

                // Running decimal sum of every item's Fee, written into the total row after the
                // loop.
                var itemAmtTotal = 0.0m;

                // ToList copies the list, so the loop walks a separate snapshot of the items.
                foreach (var it in ltRes.ToList())
                {
                    // Each item takes the next row down, directly below the column names or the
                    // previous item.
                    i++;
                    sheet.CreateRow(i);
                    row = sheet.GetRow(i);

                    // 承租人
                    var col = 0;
                    Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_Body_Left, it.TenantName, col, false, 0, 0, 0, 0, null, 16);

                    // 使用人
                    col++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_Body_Left, it.DeliveryReceiver, col, false, 0, 0, 0, 0, null, 16);

                    // 狀態
                    col++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_Body_Left, it.PaymentStatusString, col, false, 0, 0, 0, 0, null, 16);

                    // 日期
                    col++;
                    // RepaireDate is read with .Value, so every item must carry a repair date. A
                    // null date throws InvalidOperationException and the sheet stays half written.
                    Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_Body, it.RepaireDate.Value.ToString("yyyy-MM-dd"), col, false, 0, 0, 0, 0, null, 16);

                    // 費用
                    col++;
                    // Written as a numeric cell so the currency format applies and spreadsheet
                    // formulas can sum it. The same Fee is then added to the running total.
                    Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_BodyAmt, it.Fee, col, false, 0, 0, 0, 0, CellType.Numeric, 16);
                    itemAmtTotal += it.Fee;

                    // 說明
                    col++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_Body_Left, it.Description, col, false, 0, 0, 0, 0, null, 16);

                    // 付款日期
                    col++;
                    // An unpaid item, one with no PaymentDatetime, shows "--" in the payment-date
                    // column instead of a blank cell.
                    if (!it.PaymentDatetime.HasValue)
                    {
                        Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_Body, "--", col, false, 0, 0, 0, 0, null, 16);
                    }
                    else
                    {
                        Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_Body, it.PaymentDatetime.Value.ToString("yyyy-MM-dd"), col, false, 0, 0, 0, 0, null, 16);
                    }

                    // 訂單編號
                    col++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_Body_Left, it.OrderNum, col, false, 0, 0, 0, 0, null, 16);
                }

                // Set Total Row
                i++;
                sheet.CreateRow(i);
                row = sheet.GetRow(i);
                // The total row's styles have no borders and pass true where the body styles pass
                // false, which sets it apart from the bordered item rows.
                var cellStyle_Total_Title_Tr = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 12, -1,
                                                                            true,
                                                                            BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None);
                var cellStyle_Total_Amt_Tr = Velvevio.ExcelUtil.BodyNumericCellStyle(xssfworkbook.CreateDataFormat(), "$#,##0", sheet,
                                                                            true,
                                                                            BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None);
                // The label "應收帳款總額" spans columns 0 to 3, which ends just before the fee column
                // at index 4.
                Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_Total_Title_Tr, "應收帳款總額", 0, true, i, i, 0, 3, null, 25);
                // The decimal sum lands in column 4, right under the fee values, with the same
                // $#,##0 format.
                Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_Total_Amt_Tr, itemAmtTotal, 4, false, 0, 0, 0, 0, CellType.Numeric, 25);
                // Columns 5 to 7 get empty strings in the total style so the row is styled across
                // the full table width.
                Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_Total_Title_Tr, "", 5, false, 0, 0, 0, 0, null, 25);
                Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_Total_Title_Tr, "", 6, false, 0, 0, 0, 0, null, 25);
                Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_Total_Title_Tr, "", 7, false, 0, 0, 0, 0, null, 25);
            }
        }

        /// <summary>
        /// Adds the consumable-fee sheet. It follows the same sequence as the repair sheet but has
        /// eleven columns, an integer quantity column and a total built from each item's Subtotal.
        /// </summary>
        private async Task SetConsumableFeeSheet(XSSFWorkbook xssfworkbook, Query postBody, List<ConsumableFeeItem> ltRes, Market market, Store store)
        {
            Velvevio.Debug.AppendLog($"==== SetConsumableFeeSheet ====", true);

            var reportDate = DateTime.MinValue;
            if (postBody.StartDateFrom != null && postBody.StartDateFrom > DateTime.MinValue)
            {
                reportDate = postBody.StartDateFrom.Value;
            }
            if (postBody.EndDateFrom != null && postBody.EndDateFrom > DateTime.MinValue)
            {
                reportDate = postBody.EndDateFrom.Value;
            }
            if (postBody.VerifiedMon != null && postBody.VerifiedMon > DateTime.MinValue)
            {
                reportDate = postBody.VerifiedMon.Value;
            }
            // The month chosen above sets the name. May 2023 gives "112.05耗材費".
            var sheetName = $"{(reportDate.Year - 1911)}.{(reportDate.Month.ToString("00"))}耗材費";

            var sheet = xssfworkbook.CreateSheet(sheetName);

            // Index map for later code: 對帳月份 0, 項目 1, 座寬 2, 承租人 3, 使用人 4, 門市 5, 起始日/建立日 6, 數量 7,
            // 金額 8, 小計金額 9, 訂單編號 10. The total row relies on 8 and 9.
            var cols = new List<ItemsTitle>
            {
                new ItemsTitle {Name = "對帳月份", Width = 12},
                new ItemsTitle {Name = "項目", Width = 25},
               
                new ItemsTitle {Name = "座寬", Width = 10},
               
                new ItemsTitle {Name = "承租人", Width = 20},
                new ItemsTitle {Name = "使用人", Width = 20},
                new ItemsTitle {Name = "門市", Width = 20},
                
                new ItemsTitle {Name = "起始日/建立日", Width = 15},
               
                new ItemsTitle {Name = "數量", Width = 10},
                new ItemsTitle {Name = "金額", Width = 12},
                
                new ItemsTitle {Name = "小計金額", Width = 12},
                
                new ItemsTitle {Name = "訂單編號", Width = 25}
            };

            for (var col = 0; col < cols.Count; col++)
            {
                sheet.SetColumnWidth(col, (256 * cols[col].Width));
            }

            // 表格簡易 Header
            var i = 0;
            var fixHeaderLength = await _reportHelperService.SetFixHeader(sheet, i);
            i = fixHeaderLength;

            // Set Title Row
            i++;
            var cellStyle_Title = Velvevio.ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, IndexedColors.White.Index, 14,
                                                                -1, true, BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None, VerticalAlignment.Distributed);
            sheet.CreateRow(i);
            var row = sheet.GetRow(i);
            // The title spans columns 0 to 10 and reads, for example, "5月份耗材費對帳單".
            Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_Title, $"{reportDate.Month.ToString()}月份耗材費對帳單", 0, true, i, i, 0, cols.Count - 1, null, 20);

            // The market and store header is likewise spread over columns 0 to cols.Count - 1. The
            // next row is placed after the index it leaves in i.
            _reportHelperService.SetMarketHeader(sheet, ref i, cellStyle_Title, market, store, 0, cols.Count - 1);

            // Set Header Row
            i++;
            var colorFront = IndexedColors.White.Index;
            var colorBg = IndexedColors.Grey50Percent.Index;
            var bdrPosition = BorderStyle.Thin;
            var cellStyle_ColName = Velvevio.ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, colorBg, 12, colorFront, true, bdrPosition, bdrPosition, bdrPosition, bdrPosition, VerticalAlignment.Distributed);
            sheet.CreateRow(i);
            row = sheet.GetRow(i);
            for (var col = 0; col < cols.Count; col++)
            {
                Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_ColName, cols[col].Name, col, false, 0, 0, 0, 0, null, 16);
            }
               

            // With no items, the sheet ends at the column-name row and gets no total row.
            if (ltRes != null && ltRes.Count > 0)
            {

                var cellStyle_Body = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Center,
                                                                0, 12, -1, false,
                                                                bdrPosition, bdrPosition, bdrPosition, bdrPosition);
                var cellStyle_Body_NumLeftless = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right,
                                                                0, 12, -1, false,
                                                                bdrPosition, bdrPosition, bdrPosition, bdrPosition);
                var cellStyle_Body_Left = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Left,
                                                0, 12, -1, false,
                                                bdrPosition, bdrPosition, bdrPosition, bdrPosition);
                // Quantity uses a plain thousands format with no currency sign, so 1500 displays
                // as 1,500.
                var cellStyle_BodyInt = Velvevio.ExcelUtil.BodyNumericCellStyle(xssfworkbook.CreateDataFormat(),
                                                            "#,##0",
                                                            sheet,
                                                            false,
                                                            bdrPosition, bdrPosition, bdrPosition, bdrPosition);
                var cellStyle_BodyAmt = Velvevio.ExcelUtil.BodyNumericCellStyle(xssfworkbook.CreateDataFormat(),
                                                            "$#,##0",
                                                            sheet,
                                                            false,
                                                            bdrPosition, bdrPosition, bdrPosition, bdrPosition);

                // Accumulates each item's stored Subtotal, not Qty times Fee. The printed total
                // therefore matches the subtotal column even if an item's Subtotal differs from
                // that product.
                var subtotalAmt = 0.0m;

                // A separate copy of the items, so the loop does not iterate the caller's list
                // object.
                var ltData = ltRes.ToList();
                foreach (var it in ltData)
                {
                    i++;
                    sheet.CreateRow(i);
                    row = sheet.GetRow(i);

                    // 對帳月份
                    var col = 0;
                    // A missing VerifiedMonth shows as an empty cell. A present one shows as year
                    // and month, e.g. "2023-05".
                    Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_Body, it.VerifiedMonth.HasValue ? it.VerifiedMonth.Value.ToString("yyyy-MM") : "", col, false, 0, 0, 0, 0, null, 16);

                    // 項目
                    col++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_Body_Left, it.ProductCode, col, false, 0, 0, 0, 0, null, 16);

                    // 座寬
                    col++;
                    // A null seat-width attribute is written as an empty string.
                    Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_Body_Left, it.SeatWidthAttrName ?? "", col, false, 0, 0, 0, 0, null, 16);

                    // 承租人
                    col++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_Body_Left, it.TenantName, col, false, 0, 0, 0, 0, null, 16);

                    // 使用人
                    col++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_Body_Left, it.DeliveryReceiver, col, false, 0, 0, 0, 0, null, 16);

                    // 門市
                    col++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_Body_Left, it.OwnerStoreName, col, false, 0, 0, 0, 0, null, 16);

                    // 起始日
                    col++;
                    // A missing Date leaves the start/created date cell blank instead of throwing.
                    Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_Body, it.Date.HasValue ? it.Date.Value.ToString("yyyy-MM-dd") : "", col, false, 0, 0, 0, 0, null, 16);

                    // 數量   
                    col++;
                    // Written as a numeric cell so the #,##0 format applies.
                    Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_BodyInt, it.Qty, col, false, 0, 0, 0, 0, CellType.Numeric, 16);

                    // 價格
                    col++;
                    // Unit amount in column 8. Only the subtotal column below feeds the sheet
                    // total.
                    Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_BodyAmt, it.Fee, col, false, 0, 0, 0, 0, CellType.Numeric, 16);

                    // 小計
                    col++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_BodyAmt, it.Subtotal, col, false, 0, 0, 0, 0, CellType.Numeric, 16);
                    subtotalAmt += it.Subtotal;

                    // 訂單編號
                    col++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_Body_Left, it.OrderNum, col, false, 0, 0, 0, 0, null, 16);
                }

                // Set Total Row
                i++;
                sheet.CreateRow(i);
                row = sheet.GetRow(i);
                var cellStyle_Total_Title_Tr = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 12, -1,
                                                                            true,
                                                                            BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None);
                var cellStyle_Total_Amt_Tr = Velvevio.ExcelUtil.BodyNumericCellStyle(xssfworkbook.CreateDataFormat(), "$#,##0", sheet,
                                                                            true,
                                                                            BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None);
                // The label spans columns 0 to 8, from the month column through the unit-amount
                // column, so the total sits under 小計金額.
                Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_Total_Title_Tr, "應收帳款總額", 0, true, i, i, 0, 8, null, 25);
                // The summed subtotals go in column 9, formatted as currency.
                Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_Total_Amt_Tr, subtotalAmt, 9, false, 0, 0, 0, 0, CellType.Numeric, 25);
                // Column 10, the order-number column, gets an empty styled cell to close the total
                // row.
                Velvevio.ExcelUtil.SetCell(sheet, row, cellStyle_Total_Title_Tr, "", 10, false, 0, 0, 0, 0, null, 25);
            }
        }

        /// <summary>
        /// Builds a rental sales-slip sheet. Invoice totals come from GetRentalInvoiceObj over all
        /// rental rows, and drawing is left to _reportHelperService.SetInvoiceSheet.
        /// </summary>
        private async Task SetRentalInvoiceSheet(XSSFWorkbook xssfworkbook, Query postBody, List<VStoreRentalReport> ltAllRentals, Market market, Store store)
        {
            Velvevio.Debug.AppendLog($"==== SetRentalInvoiceSheet ====", true);
            // Buyer, apply date, line list and the three totals come from this call. This method
            // only reshapes them.
            var invoiceObj = GetRentalInvoiceObj(ltAllRentals, market, store);
            // Copies each invoice line into a ListItem, with ProductName becoming Item. The
            // subtotal, tax and total amounts pass through unchanged, so no figures are recomputed
            // here.
            var obj = new InvoiceSheet 
                            { 
                                ApplyDate = invoiceObj.ApplyDate, 
                                Buyer = invoiceObj.Buyer, 
                                List = invoiceObj.List.Select(o => new ListItem
                                                                    { ModelNo = o.ModelNo, 
                                                                       Item = o.ProductName , 
                                                                       Qty = o.Qty, 
                                                                       UnitPrice = o.UnitPrice, 
                                                                       Subtotal = o.Subtotal }).ToList(), 
                                Subtotal = invoiceObj.Subtotal, 
                                TotalTax = invoiceObj.TotalTax, 
                                TotalAmt = invoiceObj.TotalAmt 
                        };

            // Same month choice as the ledger sheets: VerifiedMon, then EndDateFrom, then
            // StartDateFrom, falling back to DateTime.MinValue.
            var reportDate = DateTime.MinValue;
            if (postBody.StartDateFrom != null && postBody.StartDateFrom > DateTime.MinValue)
            {
                reportDate = postBody.StartDateFrom.Value;
            }
            if (postBody.EndDateFrom != null && postBody.EndDateFrom > DateTime.MinValue)
            {
                reportDate = postBody.EndDateFrom.Value;
            }
            if (postBody.VerifiedMon != null && postBody.VerifiedMon > DateTime.MinValue)
            {
                reportDate = postBody.VerifiedMon.Value;
            }
            var dateEndMon = reportDate.AddMonths(1);
            var verMon = dateEndMon.ToString("yyyyMM");

            // The month's year minus 1911 plus a padded month names the sheet, e.g. "112.05租賃銷貨單"
            // for May 2023. Only the name depends on the query date, not the slip's contents.
            var sheetName = $"{(reportDate.Year - 1911)}.{(reportDate.Month.ToString("00"))}租賃銷貨單";

            // The helper receives the workbook and creates the sheet under this name, so the name
            // must not already exist in the workbook.
            await _reportHelperService.SetInvoiceSheet(xssfworkbook, obj, sheetName);
        }

        /// <summary>
        /// Builds the add-on purchase sales-slip sheet from the same rental rows. Only the invoice
        /// source, GetAdditionInvoiceObj, and the sheet suffix differ from the rental slip.
        /// </summary>
        private async Task SetAdditionInvoiceSheet(XSSFWorkbook xssfworkbook, Query postBody, List<VStoreRentalReport> ltAllRentals, Market market, Store store)
        {
            Velvevio.Debug.AppendLog($"==== SetAdditionInvoiceSheet ====", true);
            // The add-on lines and totals are derived from the full rental list by this call.
            var invoiceObj = GetAdditionInvoiceObj(ltAllRentals, market, store);

            // Same line-by-line copy as the rental slip, mapping ProductName to Item and leaving
            // every amount as computed.
            var obj = new InvoiceSheet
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

            var reportDate = DateTime.MinValue;
            if (postBody.StartDateFrom != null && postBody.StartDateFrom > DateTime.MinValue)
            {
                reportDate = postBody.StartDateFrom.Value;
            }
            if (postBody.EndDateFrom != null && postBody.EndDateFrom > DateTime.MinValue)
            {
                reportDate = postBody.EndDateFrom.Value;
            }
            if (postBody.VerifiedMon != null && postBody.VerifiedMon > DateTime.MinValue)
            {
                reportDate = postBody.VerifiedMon.Value;
            }
            var dateEndMon = reportDate.AddMonths(1);
            var verMon = dateEndMon.ToString("yyyyMM");

            // For May 2023 this yields "112.05加購銷貨單". The suffix keeps it apart from the rental
            // slip of the same month.
            var sheetName = $"{(reportDate.Year - 1911)}.{(reportDate.Month.ToString("00"))}加購銷貨單";

            // Drawing of the header, line table and totals is delegated to the helper under the
            // name above.
            await _reportHelperService.SetInvoiceSheet(xssfworkbook, obj, sheetName);
        }

    }
}
