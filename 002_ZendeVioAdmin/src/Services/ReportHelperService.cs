/*
 * Builds NPOI Excel content for exported reports: a company header block read from system
 * configuration, a market/store header block, a complete sales-slip sheet, and a buyer record
 * merged from market and store data. Each writer places its rows by explicit index with
 * ExcelUtil.SetCell. SetFixHeader returns the index of the last row it wrote, and SetMarketHeader
 * leaves its ref index on its last row, so a caller advances the index once before writing the
 * next row. SetInvoiceSheet fixes its own layout from row 0 and spans columns 0 to 9.
 * SetInvoiceBuyer prefers non-blank store values over market values.
 */
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.Export;
using ZendeVio.Core.Constants;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Interfaces;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Linq;
using Velvevio;

namespace ZendeVio.Admin.Services
{
    /// <summary>
    /// Stateless apart from the injected configuration service, so each method call builds its
    /// output from its arguments and the current configuration values.
    /// </summary>
    public class ReportHelperService : IReportHelperService
    {
        /// <summary>
        /// Source of the company name, zip code, address and phone printed in headers; every
        /// header-building call awaits these values again rather than caching them.
        /// </summary>
        private readonly ISysConfigService _sysConfigService;
        public ReportHelperService(ISysConfigService sysConfigService)
        {
            _sysConfigService = sysConfigService;
        }

        /// <summary>
        /// Writes three single-column-A rows at rowIndex, rowIndex+1 and rowIndex+2, holding
        /// company, address and phone. The company cell merges columns 0–2, and the other two merge
        /// columns 0–3. For example, a call with 0 fills rows 0, 1 and 2 and returns 2.
        /// </summary>
        public async System.Threading.Tasks.Task<int> SetFixHeader(ISheet sheet, int rowIndex)
        {
            var csHeader = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Left, IndexedColors.White.Index, 12, -1, false, BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None, VerticalAlignment.Distributed);
            // The three configuration reads run one after another before any row is created, so a
            // failing read leaves the sheet untouched.
            string company = await _sysConfigService.GetExportConfig_Company();
            string address = await _sysConfigService.GetExportConfig_Address();
            string tel = await _sysConfigService.GetExportConfig_Phone();

            sheet.CreateRow(rowIndex);
            var row = sheet.GetRow(rowIndex);
            ExcelUtil.SetCell(sheet, row, csHeader, company, 0, true, rowIndex, rowIndex, 0, 2, null, 16);
            rowIndex++;

            sheet.CreateRow(rowIndex);
            row = sheet.GetRow(rowIndex);
            ExcelUtil.SetCell(sheet, row, csHeader, address, 0, true, rowIndex, rowIndex, 0, 3, null, 16);
            rowIndex++;

            sheet.CreateRow(rowIndex);
            row = sheet.GetRow(rowIndex);
            ExcelUtil.SetCell(sheet, row, csHeader, tel, 0, true, rowIndex, rowIndex, 0, 3, null, 16);

            // rowIndex is not incremented after the phone row, so the result is the last row
            // written, not the next free one.
            return rowIndex;
        }

        /// <summary>
        /// Appends rows below rowIndex, incrementing it before each write, and leaves it on the
        /// last row written. Starting from 2 with a market that has a phone and an address gives
        /// rows 3 (name), 4 (tax number), 5 (phone), 6 (address) and 7 (timestamp), and rowIndex
        /// ends at 7. Every row merges firstCol..lastCol.
        /// </summary>
        public void SetMarketHeader(ISheet sheet, ref int rowIndex, XSSFCellStyle cellStyle, Market market, Store store, int firstCol = 0, int lastCol = 0)
        {
            IRow row = sheet.GetRow(rowIndex);

            // With a null market the name, tax, phone and address rows are all skipped and only
            // the timestamp row is added.
            if (market != null)
            {
                //1. 租市集商 - 店面
                rowIndex++;
                sheet.CreateRow(rowIndex);
                row = sheet.GetRow(rowIndex);
                string value = market.Name;
                // The store name is appended only when a store is given, e.g. "MarketA - Store1";
                // otherwise only the market name is shown.
                if (store != null) value += " - " + store.Name;
                ExcelUtil.SetCell(sheet, row, cellStyle, value, 0, true, rowIndex, rowIndex, firstCol, lastCol, null, 20);

                //2. 統編
                rowIndex++;
                sheet.CreateRow(rowIndex);
                row = sheet.GetRow(rowIndex);
                value = market.TaxNo;
                // The store tax number wins only when it is non-empty. The tax row is always
                // written, so a null value leaves just the label.
                if (store != null && store.TaxNo != null && store.TaxNo.Length > 0)
                    value = store.TaxNo;
                ExcelUtil.SetCell(sheet, row, cellStyle, "統一編號：" + value, 0, true, rowIndex, rowIndex, firstCol, lastCol, null, 20);


                //3. 電話
                value = market.Phone;
                if (store != null && store.Phone != null && store.Phone.Length > 0)
                    value = store.Phone;
                // The phone row is optional: it is written only when the chosen phone is
                // non-empty, and rowIndex moves only in that case.
                if (value != null && value.Length > 0)
                {
                    rowIndex++;
                    sheet.CreateRow(rowIndex);
                    row = sheet.GetRow(rowIndex);
                    ExcelUtil.SetCell(sheet, row, cellStyle, "電話：" + value, 0, true, rowIndex, rowIndex, firstCol, lastCol, null, 20);
                }

                //4. 地址
                value = market.County + market.City + market.Address;
                // The whole address, including county and city, switches to the store's only when
                // store.Address is non-empty; county and city are never mixed between market and
                // store here.
                if (store != null && store.Address != null && store.Address.Length > 0)
                    value = store.County + store.City + store.Address;
                if (value != null && value.Length > 0)
                {
                    rowIndex++;
                    sheet.CreateRow(rowIndex);
                    row = sheet.GetRow(rowIndex);
                    ExcelUtil.SetCell(sheet, row, cellStyle, value, 0, true, rowIndex, rowIndex, firstCol, lastCol, null, 20);
                }
            }

            //6. 匯出時間
            rowIndex++;
            sheet.CreateRow(rowIndex);
            row = sheet.GetRow(rowIndex);
            // Right-aligned, size-10 style without borders, so the "製表" stamp sits at the right
            // edge of the merged range.
            XSSFCellStyle csDate = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 10, -1, false, BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None);
            ExcelUtil.SetCell(sheet, row, csDate, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " 製表", 0, true, rowIndex, rowIndex, firstCol, lastCol, null, 20);
        }

        /// <summary>
        /// Creates a new sheet and lays out a fixed sales slip: title rows, buyer details, a
        /// bordered item table, totals, signature boxes and a timestamp. Row positions are fixed
        /// except that the totals and later rows move down by one per item in invoiceObj.List.
        /// </summary>
        public async System.Threading.Tasks.Task SetInvoiceSheet(XSSFWorkbook xssfworkbook, InvoiceSheet invoiceObj, string sheetName)
        {
            Debug.AppendLog("==== ReportHelperService.SetInvoiceSheet ====", true);

            //Sheet 1
            ISheet sheet = xssfworkbook.CreateSheet(sheetName);

            // Headers and widths for columns 0–6. The last entry (remarks) is later merged across
            // columns 6–9, so the table is 10 columns wide.
            List<ItemsTitle> cols = new List<ItemsTitle>() {
                new ItemsTitle() { Name = "項次", Width = 8 },
                new ItemsTitle() { Name = "JDE料號", Width = 15 },
                new ItemsTitle() { Name = "品名", Width = 42 },
                new ItemsTitle() { Name = "數量", Width = 15 },
                new ItemsTitle() { Name = "單價", Width = 15 },
                new ItemsTitle() { Name = "金額", Width = 15 },
                new ItemsTitle() { Name = "備註", Width = 10 }
            };

            for (int i = 0; i < cols.Count; i++)
            {
                // SetColumnWidth takes units of 1/256 of a character width, so Width 42 gives
                // 10752 for the item-name column.
                sheet.SetColumnWidth(i, (256 * cols[i].Width));
            }    

            // Columns 7–9 have no header of their own but hold the merged remarks cells, the tax
            // and grand-total figures, and the contact block.
            sheet.SetColumnWidth(7, (256 * 10));
            sheet.SetColumnWidth(8, (256 * 10));
            sheet.SetColumnWidth(9, (256 * 13));

            var company = await _sysConfigService.GetExportConfig_Company();
            string zipcode = await _sysConfigService.GetExportConfig_ZipCode();
            string address = await _sysConfigService.GetExportConfig_Address();
            string tel = await _sysConfigService.GetExportConfig_Phone();

            var cs1 = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Left, 0, 12, -1, false, BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None, VerticalAlignment.Distributed);
            var cs2 = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Right, 0, 12, -1, false, BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None, VerticalAlignment.Distributed);
            int rowIndex = 0;

            var cs = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, 0, 16, -1, false, BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None, VerticalAlignment.Distributed);
            sheet.CreateRow(rowIndex);
            IRow row = sheet.GetRow(rowIndex);
            // Row 0 centres the company name across merged columns 2–7, leaving columns 8–9 free
            // for the contact block.
            ExcelUtil.SetCell(sheet, row, cs, company, 2, true, rowIndex, rowIndex, 2, 7, null, 25);          //第2列 ~ 第8列
            rowIndex++;

            cs = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, 0, 16, -1, true, BorderStyle.None, BorderStyle.Thin, BorderStyle.None, BorderStyle.None, VerticalAlignment.Distributed);
            sheet.CreateRow(rowIndex);
            row = sheet.GetRow(rowIndex);
            // Each cell in 2–7 is created with the bottom-border style first, so the underline
            // shows across the whole merged title and not just its first cell.
            for (int i = 2; i <= 7; i++)
            {
                ExcelUtil.SetCell(sheet, row, cs, "", i, false, 0, 0, 0, 0, null, 16);
            }
            ExcelUtil.SetCell(sheet, row, cs, "銷貨單", 2, true, rowIndex, rowIndex, 2, 7, null, 25);          //第2列 ~ 第8列

            cs = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, 0, 10, -1, false, BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None, VerticalAlignment.Center);
            // Goes back to row 0 and merges rows 0–1 and columns 8–9 into one box holding the
            // phone, a line break, then zip code and address. This works only because rows 0 and 1
            // already exist.
            ExcelUtil.SetCell(sheet, sheet.GetRow(0), cs, tel + "\r\n" + zipcode + address, 8, true, 0, 1, 8, 9, null, 25);          //第9+10列

            rowIndex++;
            sheet.CreateRow(rowIndex);
            row = sheet.GetRow(rowIndex);
            ExcelUtil.SetCell(sheet, row, cs, "", 0, false, 0, 0, 0, 0, null, 16);
            // Row 2 shows only the document type in merged columns 6–7; the blank cell in column 0
            // makes sure the row has content.
            ExcelUtil.SetCell(sheet, row, cs1, " 單據類型：" + invoiceObj.Buyer.DocType, 6, true, rowIndex, rowIndex, 6, 7, null, 23);

            rowIndex++;
            sheet.CreateRow(rowIndex);
            row = sheet.GetRow(rowIndex);
            ExcelUtil.SetCell(sheet, row, cs2, "申請日期：", 1, false, 0, 0, 0, 0, null, 16);
            ExcelUtil.SetCell(sheet, row, cs1, invoiceObj.ApplyDate, 2, false, 0, 0, 0, 0, null, 16);
            ExcelUtil.SetCell(sheet, row, cs2, "發票格式：", 3, false, 0, 0, 0, 0, null, 16);
            ExcelUtil.SetCell(sheet, row, cs1, invoiceObj.Buyer.InvoiceTypeString, 4, false, 0, 0, 0, 0, null, 16);
            ExcelUtil.SetCell(sheet, row, cs2, " 統編：", 5, false, 0, 0, 0, 0, null, 16);
            // Rows 3–5 share one pattern: right-aligned labels in columns 1, 3 and 5, left-aligned
            // values in 2 and 4, and the third value merged across 6–9.
            ExcelUtil.SetCell(sheet, row, cs1, invoiceObj.Buyer.TaxNo, 6, true, rowIndex, rowIndex, 6, 9, null, 23);

            rowIndex++;
            sheet.CreateRow(rowIndex);
            row = sheet.GetRow(rowIndex);
            ExcelUtil.SetCell(sheet, row, cs2, "買受人：", 1, false, 0, 0, 0, 0, null, 16);
            ExcelUtil.SetCell(sheet, row, cs1, invoiceObj.Buyer.Title, 2, false, 0, 0, 0, 0, null, 16);
            ExcelUtil.SetCell(sheet, row, cs2, "請款發票：", 3, false, 0, 0, 0, 0, null, 16);
            ExcelUtil.SetCell(sheet, row, cs1, invoiceObj.Buyer.BillTypeString, 4, false, 0, 0, 0, 0, null, 16);
            ExcelUtil.SetCell(sheet, row, cs2, " 地址：", 5, false, 0, 0, 0, 0, null, 16);
            ExcelUtil.SetCell(sheet, row, cs1, invoiceObj.Buyer.County + invoiceObj.Buyer.City + invoiceObj.Buyer.Address, 6, true, rowIndex, rowIndex, 6, 9, null, 23);

            rowIndex++;
            sheet.CreateRow(rowIndex);
            row = sheet.GetRow(rowIndex);
            ExcelUtil.SetCell(sheet, row, cs2, "地址號：", 1, false, 0, 0, 0, 0, null, 16);
            ExcelUtil.SetCell(sheet, row, cs1, invoiceObj.Buyer.AddressNo, 2, false, 0, 0, 0, 0, null, 16);
            ExcelUtil.SetCell(sheet, row, cs2, "倉別：", 3, false, 0, 0, 0, 0, null, 16);
            ExcelUtil.SetCell(sheet, row, cs1, invoiceObj.Buyer.Warehouse, 4, false, 0, 0, 0, 0, null, 16);
            ExcelUtil.SetCell(sheet, row, cs2, " 電話：", 5, false, 0, 0, 0, 0, null, 16);
            ExcelUtil.SetCell(sheet, row, cs1, invoiceObj.Buyer.Phone, 6, true, rowIndex, rowIndex, 6, 9, null, 23);

            rowIndex++;
            sheet.CreateRow(rowIndex);
            row = sheet.GetRow(rowIndex);
            // Row 6 is a blank spacer between the buyer details and the item table, which starts
            // at row 7.
            ExcelUtil.SetCell(sheet, row, cs, "", 0, false, 0, 0, 0, 0, null, 16);

            rowIndex++;
            BorderStyle bs = BorderStyle.Thin;
            cs = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, 0, 12, -1, false, bs, bs, bs, bs, VerticalAlignment.Distributed);
            sheet.CreateRow(rowIndex);
            row = sheet.GetRow(rowIndex);
            for (int i = 0; i < cols.Count; i++)
            {
                // The last header (remarks) gets bordered blanks in columns 6–9 before the merge,
                // so the thin border is drawn around the full four-cell span.
                if (i == cols.Count - 1)
                {
                    for (int o = i; o <= (i + 3); o++)
                    {
                        ExcelUtil.SetCell(sheet, row, cs, "", o, false, 0, 0, 0, 0, null, 16);
                    }
                    ExcelUtil.SetCell(sheet, row, cs, cols[i].Name, i, true, rowIndex, rowIndex, i, (i + 3), null, 23);   //備註要合併4格
                }
                else
                    ExcelUtil.SetCell(sheet, row, cs, cols[i].Name, i, false, 0, 0, 0, 0, null, 23);
            }

            XSSFCellStyle csLeft = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Left, 0, 12, -1, false, bs, bs, bs, bs);
            XSSFCellStyle csCenter = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Center, 0, 12, -1, false, bs, bs, bs, bs);
            XSSFCellStyle csRight = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 12, -1, false, bs, bs, bs, bs);
            var dataFormat = xssfworkbook.CreateDataFormat();
            // Three numeric formats: quantity as "#,##0", unit price with a currency sign and four
            // decimals, and amounts with a currency sign and no decimals.
            var csDataNumeric = ExcelUtil.BodyNumericCellStyle(dataFormat, "#,##0", sheet, false, bs, bs, bs, bs);
            var csDataNumeric2 = ExcelUtil.BodyNumericCellStyle(dataFormat, "$#,##0.0000", sheet, false, bs, bs, bs, bs);
            var csDataNumeric3 = ExcelUtil.BodyNumericCellStyle(dataFormat, "$#,##0", sheet, false, bs, bs, bs, bs);
            

            // When the list is null or empty no item rows are written, and the totals row follows
            // the header row directly.
            if (invoiceObj.List != null && invoiceObj.List.Count > 0)
            {
                // iTotal is the 1-based line number shown in the first column. iAddress is reset
                // to 0 for each item and incremented to walk columns 0 through 6.
                int iTotal = 0; int iAddress = 1;
                foreach (var item in invoiceObj.List)
                {
                    rowIndex++;
                    sheet.CreateRow(rowIndex);
                    row = sheet.GetRow(rowIndex);

                    //項次
                    iTotal++;
                    iAddress = 0;
                    ExcelUtil.SetCell(sheet, row, csCenter, iTotal.ToString(), iAddress, false, 0, 0, 0, 0, null, 23);

                    //JDE料號
                    iAddress++;
                    ExcelUtil.SetCell(sheet, row, csCenter, item.ModelNo, iAddress, false, 0, 0, 0, 0, null, 23);

                    //品名
                    iAddress++;
                    ExcelUtil.SetCell(sheet, row, csLeft, item.Item, iAddress, false, 0, 0, 0, 0, null, 23);

                    //數量
                    iAddress++;
                    // Quantity, unit price and subtotal are written as numeric cells, so Excel
                    // applies the number formats and can calculate with them.
                    ExcelUtil.SetCell(sheet, row, csDataNumeric, item.Qty, iAddress, false, 0, 0, 0, 0, CellType.Numeric, 23);

                    //單價
                    iAddress++;
                    ExcelUtil.SetCell(sheet, row, csDataNumeric2, item.UnitPrice, iAddress, false, 0, 0, 0, 0, CellType.Numeric, 23);

                    //金額
                    iAddress++;
                    ExcelUtil.SetCell(sheet, row, csDataNumeric3, item.Subtotal, iAddress, false, 0, 0, 0, 0, CellType.Numeric, 23);

                    //備註
                    iAddress++;
                    for (int o = iAddress; o <= (iAddress + 3); o++)
                    {
                        ExcelUtil.SetCell(sheet, row, csLeft, "", o, false, 0, 0, 0, 0, null, 16);
                    }
                    // Remarks merge columns 6–9 like the header above them; the bordered blanks
                    // written first keep the grid lines continuous.
                    ExcelUtil.SetCell(sheet, row, csLeft, item.Memo, iAddress, true, rowIndex, rowIndex, iAddress, (iAddress + 3), null, 23);   //備註要合併4格
                }
            }

            //總計
            rowIndex++;
            sheet.CreateRow(rowIndex);
            row = sheet.GetRow(rowIndex);
            // The totals row reuses the table columns: the label merged over 0–4, the subtotal
            // under the amount column 5, then tax in 6–7 and the grand total in 8–9.
            ExcelUtil.SetCell(sheet, row, csRight, "合計", 0, true, rowIndex, rowIndex, 0, 4, null, 23);
            ExcelUtil.SetCell(sheet, row, csDataNumeric3, invoiceObj.Subtotal, 5, false, 0, 0, 0, 0, CellType.Numeric, 23);
            ExcelUtil.SetCell(sheet, row, csRight, "稅額", 6, false, 0, 0, 0, 0, null, 23);
            ExcelUtil.SetCell(sheet, row, csDataNumeric3, invoiceObj.TotalTax, 7, false, 0, 0, 0, 0, CellType.Numeric, 23);
            ExcelUtil.SetCell(sheet, row, csRight, "總合計", 8, false, 0, 0, 0, 0, null, 23);
            ExcelUtil.SetCell(sheet, row, csDataNumeric3, invoiceObj.TotalAmt, 9, false, 0, 0, 0, 0, CellType.Numeric, 23);

            rowIndex++;
            sheet.CreateRow(rowIndex);
            row = sheet.GetRow(rowIndex);
            // cols.Count + 3 is 10, so columns 0–9 get bordered blanks before the labels are
            // merged over them.
            for (int i = 0; i < cols.Count + 3; i++)
            {
                ExcelUtil.SetCell(sheet, row, csCenter, "", i, false, 0, 0, 0, 0, null, 16);
            }
            // The first signature label merges two rows (this row and the signing row below) and
            // columns 0–1. The other four labels each merge two columns of this row only.
            ExcelUtil.SetCell(sheet, row, csCenter, "請/採購簽核", 0, true, rowIndex, rowIndex + 1, 0, 1, null, 23);   //2個row要合併1個位置
            ExcelUtil.SetCell(sheet, row, csCenter, "核准", 2, true, rowIndex, rowIndex, 2, 3, null, 23);             //這個欄位與最下層兩個欄位合併
            ExcelUtil.SetCell(sheet, row, csCenter, "單位主管", 4, true, rowIndex, rowIndex, 4, 5, null, 23);         //這個欄位與最下層兩個欄位合併
            ExcelUtil.SetCell(sheet, row, csCenter, "申請人", 6, true, rowIndex, rowIndex, 6, 7, null, 23);           //這個欄位與最下層兩個欄位合併
            ExcelUtil.SetCell(sheet, row, csCenter, "承辦人", 8, true, rowIndex, rowIndex, 8, 9, null, 23);           //這個欄位與最下層兩個欄位合併

            rowIndex++;
            sheet.CreateRow(rowIndex);
            row = sheet.GetRow(rowIndex);
            for (int i = 0; i < cols.Count + 3; i++)
            {
                ExcelUtil.SetCell(sheet, row, csCenter, "", i, false, 0, 0, 0, 0, null, 16);
            }
            // Signing row: four empty merged boxes under the four labels, with 45 as the final
            // argument where the label row uses 23.
            ExcelUtil.SetCell(sheet, row, csCenter, "", 2, true, rowIndex, rowIndex, 2, 3, null, 45);
            ExcelUtil.SetCell(sheet, row, csCenter, "", 4, true, rowIndex, rowIndex, 4, 5, null, 45);
            ExcelUtil.SetCell(sheet, row, csCenter, "", 6, true, rowIndex, rowIndex, 6, 7, null, 45);
            ExcelUtil.SetCell(sheet, row, csCenter, "", 8, true, rowIndex, rowIndex, 8, 9, null, 45);

            rowIndex++;
            sheet.CreateRow(rowIndex);
            row = sheet.GetRow(rowIndex);
            cs = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 10, -1, false, BorderStyle.None, BorderStyle.None, BorderStyle.None, BorderStyle.None);
            // Final timestamp row merges columns 0 to cols.Count + 2 (9). With two items it lands
            // on row 13: header row 7, items 8–9, totals 10, signatures 11–12.
            ExcelUtil.SetCell(sheet, row, cs, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " 製表", 0, true, rowIndex, rowIndex, 0, (cols.Count + 2), null, 20);
        }

        /// <summary>
        /// Returns a new InvoiceBuyer even when both arguments are null; in that case every field
        /// keeps the object's defaults.
        /// </summary>
        public InvoiceBuyer SetInvoiceBuyer(Market market, Store store = null)
        {
            InvoiceBuyer _buyer = new InvoiceBuyer();
            if (market != null)
            {
                // Only the market supplies EN_InvoiceType and EN_BillType; the store block below
                // never overrides these two fields.
                _buyer = new InvoiceBuyer()
                {
                    Title = market.Title,
                    TaxNo = market.TaxNo,
                    DocType = market.DocType,
                    AddressNo = market.AddressNo,
                    Warehouse = market.Warehouse,
                    Phone = market.Phone,
                    County = market.County,
                    City = market.City,
                    Address = market.Address,
                    EN_InvoiceType = market.EN_InvoiceType,
                    EN_BillType = market.EN_BillType
                };
            }

            if (store != null)
            {
                // Each field falls back to the market independently when the store value is null,
                // empty or whitespace, and becomes null if there is no market. Unlike
                // SetMarketHeader, the address parts can therefore mix: a store with blank City
                // but Address "X" keeps the market's city with the store's address.
                _buyer.Title = string.IsNullOrWhiteSpace(store.Title) ? market?.Title : store.Title;
                _buyer.TaxNo = string.IsNullOrWhiteSpace(store.TaxNo) ? market?.TaxNo : store.TaxNo;
                _buyer.DocType = string.IsNullOrWhiteSpace(store.DocType) ? market?.DocType : store.DocType;
                _buyer.AddressNo = string.IsNullOrWhiteSpace(store.AddressNo) ? market?.AddressNo : store.AddressNo;
                _buyer.Warehouse = string.IsNullOrWhiteSpace(store.Warehouse) ? market?.Warehouse : store.Warehouse;
                _buyer.Phone = string.IsNullOrWhiteSpace(store.Phone) ? market?.Phone : store.Phone;
                _buyer.County = string.IsNullOrWhiteSpace(store.County) ? market?.County : store.County;
                _buyer.City = string.IsNullOrWhiteSpace(store.City) ? market?.City : store.City;
                _buyer.Address = string.IsNullOrWhiteSpace(store.Address) ? market?.Address : store.Address;
            }

            return _buyer;
        }
    }
}
