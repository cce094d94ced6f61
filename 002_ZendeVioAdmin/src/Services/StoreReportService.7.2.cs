/*
 * Builds Excel sheets in an NPOI workbook for a store report. It adds three invoice sheets, for
 * freight, repair and consumable fees, plus a transfer sheet that lists items and ends with a
 * total. Each method takes the same query body, picks a report month from its date fields and
 * turns that month into a sheet-name prefix. The invoice methods convert an invoice object into an
 * InvoiceSheet and leave the layout to _reportHelperService.SetInvoiceSheet. The transfer sheet
 * writes its own title, market header, column headers, data rows and total row. Each call adds one
 * sheet to the workbook passed in by the caller.
 */
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Models.Export;
using ZendeVio.Admin.Models.Report.Store;
using ZendeVio.Admin.Models.Report.Store.Result;
using ZendeVio.Core.Entities;
using Newtonsoft.Json;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace ZendeVio.Admin.Services;

public partial class StoreReportService : IStoreReportService
    {
        /// <summary>
        /// Adds the freight invoice sheet. GetFreightageInvoiceObj turns the freight items into an
        /// invoice, its lines and totals are copied into an InvoiceSheet, and the helper writes it
        /// under a name built from the query month.
        /// </summary>
        private async Task SetFreightageInvoiceSheet(XSSFWorkbook xssfworkbook, Query postBody,
            List<FreightageItem> ltFreightageItems, Market market, Store store)
        {
            Velvevio.Debug.AppendLog($"==== SetFreightageInvoiceSheet ====", true);

            // Buyer, apply date, lines and totals all come from the invoice object. Nothing is
            // recalculated in this method.
            var invoice = GetFreightageInvoiceObj(ltFreightageItems, market, store);
            
            // Each invoice line maps one to one onto a ListItem, with ProductName going into Item.
            // Subtotal, tax and total amount are copied as they are, so they must already agree
            // with the lines.
            var sheetData = new InvoiceSheet()
            {
                ApplyDate = invoice.ApplyDate,
                Buyer = invoice.Buyer,
                List = invoice.List.Select(o => new ListItem
                {
                    ModelNo = o.ModelNo,
                    Item = o.ProductName,
                    Qty = o.Qty,
                    UnitPrice = o.UnitPrice,
                    Subtotal = o.Subtotal
                }).ToList(),
                Subtotal = invoice.Subtotal,
                TotalTax = invoice.TotalTax,
                TotalAmt = invoice.TotalAmt
            };
            
            // The three checks run in order, and each later match overwrites the earlier one.
            // VerifiedMon therefore wins over EndDateFrom, and EndDateFrom wins over
            // StartDateFrom. If none of them is set, reportDate stays DateTime.MinValue.
            var reportDate = DateTime.MinValue;
            if (postBody.StartDateFrom != null && postBody.StartDateFrom > DateTime.MinValue)
                reportDate = postBody.StartDateFrom.Value;
            if (postBody.EndDateFrom != null && postBody.EndDateFrom > DateTime.MinValue)
                reportDate = postBody.EndDateFrom.Value;
            if (postBody.VerifiedMon != null && postBody.VerifiedMon > DateTime.MinValue)
                reportDate = postBody.VerifiedMon.Value;
            
            // The prefix is the year minus 1911, a dot and a two-digit month, followed by a fixed
            // suffix. For example, 2024-03-15 gives "113.03" plus the suffix. DateTime.MinValue
            // gives "-1910.01".
            var reportSheetName = (reportDate.Year - 1911) + "." + reportDate.Month.ToString("00") + "運費銷貨單";
           
            // The whole layout of the invoice sheet, including where the sheet is created, is left
            // to the report helper.
            await _reportHelperService.SetInvoiceSheet(xssfworkbook, sheetData, reportSheetName);
        }
        
        /// <summary>
        /// Same steps as the freight sheet, but the source is the repair report rows, turned into
        /// an invoice by GetRepairingInvoiceObj.
        /// </summary>
        private async Task SetRepairingInvoiceSheet(XSSFWorkbook xssfworkbook, Query postBody,
            List<VStoreRepairingReport> ltAllRepairs, Market market, Store store)
        {
            Velvevio.Debug.AppendLog($"==== SetFreightageInvoiceSheet ====", true);

            // The repair rows go in together with the market and store. The returned invoice
            // carries the lines and the totals used below.
            var invoice = GetRepairingInvoiceObj(ltAllRepairs, market, store);
            
            var sheetData = new InvoiceSheet()
            {
                ApplyDate = invoice.ApplyDate,
                Buyer = invoice.Buyer,
                List = invoice.List.Select(o => new ListItem
                {
                    ModelNo = o.ModelNo,
                    Item = o.ProductName,
                    Qty = o.Qty,
                    UnitPrice = o.UnitPrice,
                    Subtotal = o.Subtotal
                }).ToList(),
                Subtotal = invoice.Subtotal,
                TotalTax = invoice.TotalTax,
                TotalAmt = invoice.TotalAmt
            };
            
            // Same date precedence as the other sheets: VerifiedMon, then EndDateFrom, then
            // StartDateFrom. Only a value later than DateTime.MinValue counts.
            var reportDate = DateTime.MinValue;
            if (postBody.StartDateFrom != null && postBody.StartDateFrom > DateTime.MinValue)
                reportDate = postBody.StartDateFrom.Value;
            if (postBody.EndDateFrom != null && postBody.EndDateFrom > DateTime.MinValue)
                reportDate = postBody.EndDateFrom.Value;
            if (postBody.VerifiedMon != null && postBody.VerifiedMon > DateTime.MinValue)
                reportDate = postBody.VerifiedMon.Value;
            
            // Same "year minus 1911.MM" prefix as the freight sheet. Only the suffix differs,
            // which keeps the sheet names for one month apart.
            var reportSheetName = (reportDate.Year - 1911) + "." + reportDate.Month.ToString("00") + "維修費銷貨單";
           
            await _reportHelperService.SetInvoiceSheet(xssfworkbook, sheetData, reportSheetName);
        }
        
        /// <summary>
        /// Same steps as the freight sheet, but for consumable fee items, turned into an invoice by
        /// GetConsumableFeeInvoiceObj.
        /// </summary>
        private async Task SetConsumableFeeInvoiceSheet(XSSFWorkbook xssfworkbook, Query postBody,
            List<ConsumableFeeItem> ltAllConsumableFees, Market market, Store store)
        {
            Velvevio.Debug.AppendLog($"==== SetFreightageInvoiceSheet ====", true);

            // The invoice totals come from GetConsumableFeeInvoiceObj and are copied unchanged
            // into the sheet data below.
            var invoice = GetConsumableFeeInvoiceObj(ltAllConsumableFees, market, store);
            
            var sheetData = new InvoiceSheet()
            {
                ApplyDate = invoice.ApplyDate,
                Buyer = invoice.Buyer,
                List = invoice.List.Select(o => new ListItem
                {
                    ModelNo = o.ModelNo,
                    Item = o.ProductName,
                    Qty = o.Qty,
                    UnitPrice = o.UnitPrice,
                    Subtotal = o.Subtotal
                }).ToList(),
                Subtotal = invoice.Subtotal,
                TotalTax = invoice.TotalTax,
                TotalAmt = invoice.TotalAmt
            };
            
            var reportDate = DateTime.MinValue;
            if (postBody.StartDateFrom != null && postBody.StartDateFrom > DateTime.MinValue)
                reportDate = postBody.StartDateFrom.Value;
            if (postBody.EndDateFrom != null && postBody.EndDateFrom > DateTime.MinValue)
                reportDate = postBody.EndDateFrom.Value;
            if (postBody.VerifiedMon != null && postBody.VerifiedMon > DateTime.MinValue)
                reportDate = postBody.VerifiedMon.Value;
            
            // Builds the prefix from the chosen month exactly as the other invoice sheets do, with
            // its own suffix.
            var reportSheetName = (reportDate.Year - 1911) + "." + reportDate.Month.ToString("00") + "耗材費銷貨單";
           
            await _reportHelperService.SetInvoiceSheet(xssfworkbook, sheetData, reportSheetName);
        }

        /// <summary>
        /// Writes the transfer sheet. It creates the sheet, sets column widths, writes the fixed
        /// header, a merged title, the market block and a header row. If ltRes has items, it then
        /// writes one row per item and a row with the summed TotalCost. With a null or empty list,
        /// only the headers are written.
        /// </summary>
        private async Task SetTransferSheet(XSSFWorkbook xssfworkbook, Query postBody, List<TransferItem> ltRes,
            Market market, Store store)
        {
            Velvevio.Debug.AppendLog($"==== SetTransferSheet ====", true);

            // reportDate feeds both the sheet name and the month shown in the title text.
            var reportDate = DateTime.MinValue;

            // Same precedence as the invoice sheets: the last date field that is set wins.
            if (postBody.StartDateFrom != null && postBody.StartDateFrom > DateTime.MinValue)
                reportDate = postBody.StartDateFrom.Value;
            if (postBody.EndDateFrom != null && postBody.EndDateFrom > DateTime.MinValue)
                reportDate = postBody.EndDateFrom.Value;
            if (postBody.VerifiedMon != null && postBody.VerifiedMon > DateTime.MinValue)
                reportDate = postBody.VerifiedMon.Value;

            
            // The sheet is created here with the same prefix rule, for example "113.03" plus the
            // transfer suffix.
            var reportSheetName = (reportDate.Year - 1911) + "." + reportDate.Month.ToString("00") + "轉介";
            var sheet = xssfworkbook.CreateSheet(reportSheetName);

            // The order of this list fixes the column order. The cells in each data row and the
            // fixed column numbers in the total row follow the same order, so adding or moving a
            // column means changing all three places.
            var cols = new List<ItemsTitle>()
            {
                new ItemsTitle { Name = "項目", Width = 35 },
                new ItemsTitle { Name = "座寬", Width = 10 },
                new ItemsTitle { Name = "類型", Width = 8 },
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
                new ItemsTitle { Name = "備註", Width = 30 },
            };
            for (var i = 0; i < cols.Count; i++)
            {
                // NPOI column width is counted in 1/256 of a character width. A Width of 35
                // becomes 8960.
                sheet.SetColumnWidth(i, 256 * cols[i].Width);
            }
            
            var rowIndex = 0;
            // SetFixHeader writes the header rows from rowIndex and returns a row index. The title
            // goes on the row after that index.
            var ixFixHeader = await _reportHelperService.SetFixHeader(sheet, rowIndex);
            rowIndex = ixFixHeader;
            
            rowIndex++;
            // White text, size 14, bold, with no borders. This style is used for the title and is
            // also passed to the market header.
            var cellTitleStyle = Velvevio.ExcelUtil.HeaderCellStyle(sheet: sheet, horizontalAlignment: HorizontalAlignment.Center,
                foreColor: IndexedColors.White.Index,
                textSize: 14, colorIndex: -1, isBold: true, cellBorderTop: BorderStyle.None, cellBorderBottom: BorderStyle.None,
                cellBorderLeft: BorderStyle.None, cellBorderRight: BorderStyle.None, verticalAlignment: VerticalAlignment.Center
            );
            sheet.CreateRow(rowIndex);
            var row = sheet.GetRow(rowIndex);
            // The title shows the plain month number, for example "3" for March. It is merged
            // across columns 0 to cols.Count - 3, which is 0 to 13 with 16 columns.
            // SetMarketHeader then takes rowIndex by ref, so it can move it past the rows it
            // writes.
            Velvevio.ExcelUtil.SetCell(sheet: sheet, row: row, style: cellTitleStyle, content: $"{reportDate.Month}月份轉介請款單",
                col: 0, merge: true, fromRow: rowIndex, toRow: rowIndex, fromCol: 0, toCol: cols.Count - 3, textSize: 20);
            //店家資訊
            _reportHelperService.SetMarketHeader(sheet: sheet, rowIndex: ref rowIndex, titleCellStyle: cellTitleStyle, market: market, store: store, fromCol: 0, toCol: cols.Count - 3);

            // Moves to a new row after the market block for the column headers.
            rowIndex++;
            var headerColor = (short)IndexedColors.White.Index;
            var headerBackground = (short)IndexedColors.Grey50Percent.Index;
            var borderStyle = BorderStyle.Thin;
            // One bordered bold style is shared by all header cells. Each cell then gets its
            // column name in list order.
            var headerCellStyle = Velvevio.ExcelUtil.HeaderCellStyle(sheet: sheet, horizontalAlignment: HorizontalAlignment.Center, foreColor: headerBackground, textSize: 12, colorIndex: headerColor, isBold: true, cellBorderTop: borderStyle, cellBorderBottom: borderStyle, cellBorderLeft: borderStyle, cellBorderRight: borderStyle, verticalAlignment: VerticalAlignment.Center);
            sheet.CreateRow(rowIndex);
            row = sheet.GetRow(rowIndex);
            for (var i = 0; i < cols.Count; i++)
            {
                // Header cells are not merged, so the fromRow, toRow, fromCol and toCol values of
                // zero are not used.
                Velvevio.ExcelUtil.SetCell(sheet: sheet, row: row, style: headerCellStyle, content: cols[i].Name, col: i, merge: false, fromRow: 0, toRow: 0, fromCol: 0, toCol: 0, textSize: 16);
            }

            // The data rows and the total row are only written when there is at least one item.
            if (ltRes != null && ltRes.Count > 0)
            {
                // Left, centre and right body styles with thin borders are made once here and
                // reused for every data row.
                var cellStyle = Velvevio.ExcelUtil.BodyCellStyle(sheet: sheet, horizontalAlignment: HorizontalAlignment.Left,
                    foreColor: 0, textSize: 12, colorIndex: -1, isBold: false, cellBorderTop: borderStyle, cellBorderBottom: borderStyle,
                    cellBorderLeft: borderStyle, cellBorderRight: borderStyle);
                var cellCenterStyle = Velvevio.ExcelUtil.BodyCellStyle(sheet: sheet, horizontalAlignment: HorizontalAlignment.Center,
                    foreColor: 0, textSize: 12, colorIndex: -1, isBold: false, cellBorderTop: borderStyle, cellBorderBottom: borderStyle,
                    cellBorderLeft: borderStyle, cellBorderRight: borderStyle);
                var cellRightStyle = Velvevio.ExcelUtil.BodyCellStyle(sheet: sheet, horizontalAlignment: HorizontalAlignment.Right,
                    foreColor: 0, textSize: 12, colorIndex: -1, isBold: false, cellBorderTop: borderStyle, cellBorderBottom: borderStyle,
                    cellBorderLeft: borderStyle, cellBorderRight: borderStyle);
                // One data format object serves both number styles: "#,##0" for counts and
                // "$#,##0" for amounts.
                var dataFormatCustom = xssfworkbook.CreateDataFormat();
                var cellNumericStyle = Velvevio.ExcelUtil.BodyNumericCellStyle(format: dataFormatCustom, customFormat: "#,##0", sheet: sheet, isBold: false, cellBorderTop: borderStyle, cellBorderBottom: borderStyle,
                    cellBorderLeft: borderStyle, cellBorderRight: borderStyle);
                var cellCurrencyStyle = Velvevio.ExcelUtil.BodyNumericCellStyle(format: dataFormatCustom, customFormat: "$#,##0", sheet: sheet, isBold: false, cellBorderTop: borderStyle, cellBorderBottom: borderStyle,
                    cellBorderLeft: borderStyle, cellBorderRight: borderStyle);
                
                // Running sum of TotalCost over all rows. It is printed in the total row.
                var totalCost = 0;
                
                // Each item gets a new row below the previous one. cellIndex goes up by one per
                // cell in the same order as cols.
                foreach (var item in ltRes)
                {
                    rowIndex++;
                    sheet.CreateRow(rowIndex);
                    row = sheet.GetRow(rowIndex);
                    var cellIndex = 0;

                    Velvevio.ExcelUtil.SetCell(sheet: sheet, row: row, style: cellStyle, content: item.ProductCode, col: cellIndex, merge: false, fromRow: 0, toRow: 0, fromCol: 0, toCol: 0, textSize: 16);
                    cellIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet: sheet, row: row, style: cellStyle, content: item.SeatWidthAttrName, col: cellIndex, merge: false, fromRow: 0, toRow: 0, fromCol: 0, toCol: 0, textSize: 16);

                    // The type column stays blank for Rent and Other. For every other buy type it
                    // shows BuyTypeString.
                    var strTmp = "";
                    if (item.EN_BuyType != (int)BuyType.Rent && item.EN_BuyType != (int)BuyType.Other)
                        strTmp = item.BuyTypeString;
                    cellIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet: sheet, row: row, style: cellCenterStyle, content: strTmp, col: cellIndex, merge: false, fromRow: 0, toRow: 0, fromCol: 0, toCol: 0, textSize: 16);
                    cellIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet: sheet, row: row, style: cellStyle, content: item.TenantName, col: cellIndex, merge: false, fromRow: 0, toRow: 0, fromCol: 0, toCol: 0, textSize: 16);
                    cellIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet: sheet, row: row, style: cellStyle, content: item.DeliveryReceiver, col: cellIndex, merge: false, fromRow: 0, toRow: 0, fromCol: 0, toCol: 0, textSize: 16);
                    cellIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet: sheet, row: row, style: cellStyle, content: item.OwnerStoreName, col: cellIndex, merge: false, fromRow: 0, toRow: 0, fromCol: 0, toCol: 0, textSize: 16);
                    
                    // Buy items show "*" as the start date. Any other type shows FirstDate as
                    // yyyy-MM-dd, or an empty cell when FirstDate is null.
                    var startDate = "*";
                    if (item.EN_BuyType != (int)BuyType.Buy)
                        startDate = item.FirstDate == null ? "" : item.FirstDate.Value.ToString("yyyy-MM-dd");
                    cellIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet: sheet, row: row, style: cellCenterStyle, content: startDate, col: cellIndex, merge: false, fromRow: 0, toRow: 0, fromCol: 0, toCol: 0, textSize: 16);
                    var payStartDate = "*";
                    var payEndDate = "*";
                    // For Rent, Repair and Other, both billing dates come from StartDate and
                    // EndDate. .Value requires both to be set for these types, or it throws. Every
                    // other type shows "*" in both cells.
                    if (item.EN_BuyType == (int)BuyType.Rent || item.EN_BuyType == (int)BuyType.Repair || item.EN_BuyType == (int)BuyType.Other)
                    {
                        payStartDate = item.StartDate.Value.ToString("yyyy-MM-dd");
                        payEndDate = item.EndDate.Value.ToString("yyyy-MM-dd");
                    }
                    cellIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet: sheet, row: row, style: cellCenterStyle, content: payStartDate, col: cellIndex, merge: false, fromRow: 0, toRow: 0, fromCol: 0, toCol: 0, textSize: 16);
                    cellIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet: sheet, row: row, style: cellCenterStyle, content: payEndDate, col: cellIndex, merge: false, fromRow: 0, toRow: 0, fromCol: 0, toCol: 0, textSize: 16);
                    cellIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet: sheet, row: row, style: cellCenterStyle, content: item.StatusString, col: cellIndex, merge: false, fromRow: 0, toRow: 0, fromCol: 0, toCol: 0, textSize: 16);
                    cellIndex++;
                    // Qty is written as a numeric cell with the "#,##0" style, so Excel can still
                    // add it up.
                    Velvevio.ExcelUtil.SetCell(sheet: sheet, row: row, style: cellNumericStyle, content: item.Qty, col: cellIndex, merge: false, fromRow: 0, toRow: 0, fromCol: 0, toCol: 0, cellType: CellType.Numeric, textSize: 16);
                    // The period cell is only filled when EN_PeriodType is above zero. It shows
                    // PeriodQty with thousands separators plus the first character of
                    // PeriodTypeString, so PeriodTypeString must not be empty. For example, 12
                    // with a type string starting with X gives "12X".
                    var dateRateStr = "";
                    if (item.EN_PeriodType > 0)
                        dateRateStr = $"{item.PeriodQty:N0}" + item.PeriodTypeString.Substring(0, 1);
                    cellIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet: sheet, row: row, style: cellRightStyle, content: dateRateStr, col: cellIndex, merge: false, fromRow: 0, toRow: 0, fromCol: 0, toCol: 0, textSize: 16);
                    cellIndex++;
                    // TotalPrice and TotalCost are written as numeric currency cells. Only
                    // TotalCost is added to the sum.
                    Velvevio.ExcelUtil.SetCell(sheet: sheet, row: row, style: cellCurrencyStyle, content: item.TotalPrice, col: cellIndex, merge: false, fromRow: 0, toRow: 0, fromCol: 0, toCol: 0, cellType: CellType.Numeric, textSize: 16);
                    cellIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet: sheet, row: row, style: cellCurrencyStyle, content: item.TotalCost, col: cellIndex, merge: false, fromRow: 0, toRow: 0, fromCol: 0, toCol: 0, cellType: CellType.Numeric, textSize: 16);
                    totalCost += item.TotalCost;
                    // The order number is shown only for Rent items. All other types leave the
                    // cell empty.
                    var orderNum = "";
                    if (item.EN_BuyType == (int)BuyType.Rent)
                        orderNum = item.OrderNum;
                    cellIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet: sheet, row: row, style: cellStyle, content: orderNum, col: cellIndex, merge: false, fromRow: 0, toRow: 0, fromCol: 0, toCol: 0, textSize: 16);
                    cellIndex++;
                    Velvevio.ExcelUtil.SetCell(sheet: sheet, row: row, style: cellStyle, content: item.Memo, col: cellIndex, merge: false, fromRow: 0, toRow: 0, fromCol: 0, toCol: 0, textSize: 16);
                }
                
                // The total row goes directly below the last data row.
                rowIndex++;
                sheet.CreateRow(rowIndex);
                row = sheet.GetRow(rowIndex);
                // cellRightStyle is replaced with a bold, borderless variant here, so it no longer
                // matches the bordered right style used in the data rows.
                cellRightStyle = Velvevio.ExcelUtil.BodyCellStyle(sheet: sheet, horizontalAlignment: HorizontalAlignment.Right,
                    foreColor: 0, textSize: 12, colorIndex: -1, isBold: true, cellBorderTop: BorderStyle.None, cellBorderBottom: BorderStyle.None,
                    cellBorderLeft: BorderStyle.None, cellBorderRight: BorderStyle.None);
                var cellTotalNumericStyle = Velvevio.ExcelUtil.BodyNumericCellStyle(format: dataFormatCustom, customFormat: "$#,##0", sheet: sheet, isBold: true, cellBorderTop: BorderStyle.None, cellBorderBottom: BorderStyle.None,
                    cellBorderLeft: BorderStyle.None, cellBorderRight: BorderStyle.None);

                // The label is merged over columns 0 to 12, so the total in column 13 sits under
                // the TotalCost column. For example, two rows costing 1200 and 800 give 2000.
                Velvevio.ExcelUtil.SetCell(sheet: sheet, row: row, style: cellRightStyle, content: $"應收帳款總額", col: 0, merge: true, fromRow: rowIndex, toRow: rowIndex, fromCol: 0, toCol: 12, textSize: 25);
                Velvevio.ExcelUtil.SetCell(sheet: sheet, row: row, style: cellTotalNumericStyle, content: totalCost, col: 13, merge: false, fromRow: 0, toRow: 0, fromCol: 0, toCol: 0, cellType: CellType.Numeric, textSize: 25);
                // Columns 14 and 15 get empty cells with the same borderless style, so the total
                // row covers all 16 columns.
                Velvevio.ExcelUtil.SetCell(sheet: sheet, row: row, style: cellRightStyle, content: "", col: 14, merge: false, fromRow: 0, toRow: 0, fromCol: 0, toCol: 0, textSize: 25);
                Velvevio.ExcelUtil.SetCell(sheet: sheet, row: row, style: cellRightStyle, content: "", col: 15, merge: false, fromRow: 0, toRow: 0, fromCol: 0, toCol: 0, textSize: 25);
            }
        }
    }
