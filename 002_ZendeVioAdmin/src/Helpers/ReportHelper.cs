/*
 * Builds NPOI Excel report sheets. SetFixHeader and SetMarketHeader write stacked header rows,
 * each merged across a column range, into a sheet the caller already has. SetInvoiceSheet creates
 * a whole invoice-application sheet: a title block, buyer details, a bordered item table, totals,
 * a sign-off grid and a generation timestamp. Both header methods take a caller-owned rowIndex by
 * ref and leave it on the last row they wrote, so the next block must increment before writing.
 * SetInvoiceBuyer builds an InvoiceBuyer from a Market and an optional Store; all cell styling and
 * writing goes through ExcelUtil helpers.
 */
using ZendeVio.Admin.Models.Export;
using ZendeVio.Core.Entities;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Velvevio;

namespace ZendeVio.Admin.Helpers;

/// <summary>
/// Stateless static helpers; every method works only on the sheet, workbook or entities passed in.
/// </summary>
public class ReportHelper
{
    #region 共用Sheet H F

    /// <summary>
    /// Writes three fixed rows (company name, address, phone) starting at rowIndex, merging the
    /// first over columns 0–2 and the next two over 0–3; rowIndex advances twice, so it ends on the
    /// phone row, not past it.
    /// </summary>
    public static void SetFixHeader(ISheet sheet, ref int rowIndex)
    {
        XSSFCellStyle headerCellStyle = ExcelUtil.HeaderCellStyle(sheet, NPOI.SS.UserModel.HorizontalAlignment.Left, IndexedColors.White.Index, 12, -1);

        // Each row is created before GetRow fetches it, because GetRow returns only rows that
        // already exist on the sheet.
        sheet.CreateRow(rowIndex);
        IRow iRow = sheet.GetRow(rowIndex);
        ExcelUtil.SetCell(sheet, iRow, headerCellStyle, "範例輔具企業社", 0, true, rowIndex, rowIndex, 0, 2, height: 16);
        rowIndex++;

        sheet.CreateRow(rowIndex);
        iRow = sheet.GetRow(rowIndex);
        ExcelUtil.SetCell(sheet, iRow, headerCellStyle, "範例市範例區範例路1號", 0, true, rowIndex, rowIndex, 0, 3, height: 16);
        rowIndex++;

        sheet.CreateRow(rowIndex);
        iRow = sheet.GetRow(rowIndex);
        ExcelUtil.SetCell(sheet, iRow, headerCellStyle, "02-0000-0000", 0, true, rowIndex, rowIndex, 0, 3, height: 16);
        
    }

    /// <summary>
    /// Appends a market block after the current rowIndex, each line merged over firstCol..lastCol,
    /// then always appends a timestamp row; with a null market only the timestamp row is added, and
    /// rowIndex ends on that row.
    /// </summary>
    public static void SetMarketHeader(ISheet sheet, ref int rowIndex, XSSFCellStyle cellStyle, Market market, Store store, int firstCol = 0, int lastCol = 0)
    {
        IRow row = sheet.GetRow(rowIndex);

        if (market != null)
        {
            // Increments before writing, so the row rowIndex pointed at on entry, such as the
            // phone row left by SetFixHeader, is never overwritten.
            rowIndex++;
            sheet.CreateRow(rowIndex);
            row = sheet.GetRow(rowIndex);
            var val = market.Name;
            if (store != null)
            {
                // With a store the title reads as market name, a dash, then store name.
                val += $" - {store.Name}";
            }

            ExcelUtil.SetCell(sheet, row, cellStyle, val, 0, true, rowIndex, rowIndex, firstCol, lastCol, height: 20);
            
            rowIndex++;
            sheet.CreateRow(rowIndex);
            row = sheet.GetRow(rowIndex);
            val = market.TaxNo;
            // The store's tax number replaces the market's only when it is non-empty; this row is
            // written even when both are missing, leaving just the label.
            if (store != null && store.TaxNo != null && store.TaxNo.Length > 0)
            {
                val = store.TaxNo;
            }

            ExcelUtil.SetCell(sheet, row, cellStyle, $"統一編號：{val}", 0, true, rowIndex, rowIndex, firstCol, lastCol, height: 20);

            val = market.Phone;
            if (store != null && store.Phone != null && store.Phone.Length > 0)
            {
                val = store.Phone;
            }

            // Unlike the tax row, the phone row is skipped entirely when no non-empty phone is
            // found.
            if (val != null && val.Length > 0)
            {
                rowIndex++;
                sheet.CreateRow(rowIndex);
                row = sheet.GetRow(rowIndex);
                ExcelUtil.SetCell(sheet, row, cellStyle, $"電話：{val}", 0, true, rowIndex, rowIndex, firstCol, lastCol, height: 20);
            }

            // Interpolating null parts gives an empty string, so a market with no county, city or
            // address yields "" and the address row is skipped.
            val = $"{market.County}{market.City}{market.Address}";
            // Only a non-empty store Address switches all three parts to the store; a store with
            // county and city but no address keeps the market's full address.
            if (store != null && store.Address != null && store.Address.Length > 0)
            {
                val = $"{store.County}{store.City}{store.Address}";
            }

            if (val != null && val.Length > 0)
            {
                rowIndex++;
                sheet.CreateRow(rowIndex);
                row = sheet.GetRow(rowIndex);
                ExcelUtil.SetCell(sheet, row, cellStyle, val, 0, true, rowIndex, rowIndex, firstCol, lastCol, height: 20);
            }
        }

        rowIndex++;
        sheet.CreateRow(rowIndex);
        row = sheet.GetRow(rowIndex);

        var bodyCellStyle = ExcelUtil.BodyCellStyle(sheet, NPOI.SS.UserModel.HorizontalAlignment.Right, 0, 10);
        // Uses the local server clock, e.g. "2024/01/31 14:05:09 製表" style output, right aligned
        // in a smaller body font.
        ExcelUtil.SetCell(sheet, row, bodyCellStyle, $"{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")} 製表", 0, true, rowIndex, rowIndex, firstCol, lastCol, height: 20);
    }

    #endregion

    #region 發票申請明細
    /// <summary>
    /// 發票申請明細
    /// </summary>
    public static void SetInvoiceSheet(XSSFWorkbook xssfworkbook, InvoiceSheet invoiceObj, string sheetName)
    {
        Debug.AppendLog("==== ReportHelper.SetInvoiceSheet ====", true);

        // CreateSheet adds a new sheet; the caller must pass a sheetName not already used in the
        // workbook.
        var sheet = xssfworkbook.CreateSheet(sheetName);

        // 取得所有欄位標題
        var itemsTitles = new List<ItemsTitle>()
        {
            new ItemsTitle()
            {
                // Seven titles, so itemsTitles.Count is 7 and the layout below spans columns 0
                // through 9 (Count + 2).
                Name = "項次",
                Width = 8,
            },
            new ItemsTitle()
            {
                Name = "JDE料號",
                Width = 15,
            },
            new ItemsTitle()
            {
                Name = "品名",
                Width = 42,
            },
            new ItemsTitle()
            {
                Name = "數量",
                Width = 15,
            },
            new ItemsTitle()
            {
                Name = "單價",
                Width = 15,
            },
            new ItemsTitle()
            {
                Name = "金額",
                Width = 15,
            },
            new ItemsTitle()
            {
                Name = "備註",
                Width = 10,
            }
        };

        #region 寬度設置

        for (var w = 0; w < itemsTitles.Count; w++)
        {
            // Widths are in 1/256 of a character, so a width of 42 becomes 10752 units.
            sheet.SetColumnWidth(w, 256 * itemsTitles[w].Width);
        }

        // Columns 7–9 lie past the titles and hold the merged memo, contact and buyer-value cells;
        // 2560 is 10 characters and 3328 is 13.
        sheet.SetColumnWidth(itemsTitles.Count, 2560);
        sheet.SetColumnWidth(itemsTitles.Count + 1, 2560);
        sheet.SetColumnWidth(itemsTitles.Count + 2, 3328);

        #endregion

        // rowIndex always names the row just written or about to be written; blocks below
        // increment after writing, while the item loop increments before each row.
        int rowIndex = 0; //Row Index
        var cellStyle = ExcelUtil.HeaderCellStyle(sheet, NPOI.SS.UserModel.HorizontalAlignment.Center, 0, height: 16);

        #region Title
                
        sheet.CreateRow(rowIndex);
        var iRow = sheet.GetRow(rowIndex);
        // Row 0: title merged over columns 2..7.
        ExcelUtil.SetCell(sheet, iRow, cellStyle, "範例輔具企業社", 2, true, rowIndex, rowIndex, 2, itemsTitles.Count, height: 25);
        rowIndex++;

        // 第二列
        cellStyle = ExcelUtil.HeaderCellStyle(sheet, NPOI.SS.UserModel.HorizontalAlignment.Center, 0, 16, -1, true,
            NPOI.SS.UserModel.BorderStyle.None, NPOI.SS.UserModel.BorderStyle.Thin, NPOI.SS.UserModel.BorderStyle.None, NPOI.SS.UserModel.BorderStyle.None);
        
        sheet.CreateRow(rowIndex);
        iRow = sheet.GetRow(rowIndex);
        // Cells 2..7 are filled with the bottom-bordered style before merging so the underline
        // shows across the whole merged span, not only its first cell.
        for (int i = 2; i <= itemsTitles.Count; i++)
        {
            ExcelUtil.SetCell(sheet, iRow, cellStyle, "", i, false, 0, 0);
        }
        ExcelUtil.SetCell(sheet, iRow, cellStyle, "發票開立申請單", 2, true, rowIndex, rowIndex, 2, itemsTitles.Count, height: 25);

        // 電話地址
        cellStyle = ExcelUtil.HeaderCellStyle(sheet, NPOI.SS.UserModel.HorizontalAlignment.Center, 0, height: 10);
        // Writes into row 0 again, at column 8, merging rows 0–1 and columns 8–9 so the contact
        // text sits beside both title rows; the \r\n breaks it into two lines.
        ExcelUtil.SetCell(sheet, sheet.GetRow(0), cellStyle, "02-00000000\r\n00000範例市範例區範例路1號", (itemsTitles.Count + 1), true, 0, 1, (itemsTitles.Count + 1), itemsTitles.Count + 2, height: 25);
        rowIndex++;

        // 空白欄
        sheet.CreateRow(rowIndex);
        iRow = sheet.GetRow(rowIndex);
        // This and the later blank row reuse the smaller contact style just assigned to cellStyle.
        ExcelUtil.SetCell(sheet, iRow, cellStyle, "", 0, false, 0, 0);
        rowIndex++;

        // 申請日期    發票格式    統編
        var headerCellStyle = ExcelUtil.HeaderCellStyle(sheet, NPOI.SS.UserModel.HorizontalAlignment.Right, 0, 12);
        // Despite its name this is a header style, left aligned, used for the values beside the
        // right-aligned labels.
        var bodyCellStyle = ExcelUtil.HeaderCellStyle(sheet, NPOI.SS.UserModel.HorizontalAlignment.Left, 0, 12);

        sheet.CreateRow(rowIndex);
        iRow = sheet.GetRow(rowIndex);
        
        // Rows 3–5 alternate label/value pairs at columns 1/2, 3/4 and 5/6; the value at column 6
        // is merged across 6..9 to take long text.
        ExcelUtil.SetCell(sheet, iRow, headerCellStyle, "申請日期：", 1);
        ExcelUtil.SetCell(sheet, iRow, bodyCellStyle, invoiceObj.ApplyDate, 2);
        ExcelUtil.SetCell(sheet, iRow, headerCellStyle, "發票格式：", 3);
        ExcelUtil.SetCell(sheet, iRow, bodyCellStyle, invoiceObj.Buyer.InvoiceTypeString, 4);
        ExcelUtil.SetCell(sheet, iRow, headerCellStyle, " 統編：", 5);
        ExcelUtil.SetCell(sheet, iRow, bodyCellStyle, invoiceObj.Buyer.TaxNo, 6, true, rowIndex, rowIndex, 6, (itemsTitles.Count + 2), height: 23);
        rowIndex++;

        // 買受人    請款發票    地址 - County City Address
        sheet.CreateRow(rowIndex);
        iRow = sheet.GetRow(rowIndex);        
        ExcelUtil.SetCell(sheet, iRow, headerCellStyle, "買受人：", 1);
        ExcelUtil.SetCell(sheet, iRow, bodyCellStyle, invoiceObj.Buyer.Title, 2);
        ExcelUtil.SetCell(sheet, iRow, headerCellStyle, "請款發票：", 3);
        ExcelUtil.SetCell(sheet, iRow, bodyCellStyle, invoiceObj.Buyer.BillTypeString, 4);
        ExcelUtil.SetCell(sheet, iRow, headerCellStyle, " 地址：", 5);
        ExcelUtil.SetCell(sheet, iRow, bodyCellStyle, $"{invoiceObj.Buyer.County}{invoiceObj.Buyer.City}{invoiceObj.Buyer.Address}", 6, true, rowIndex, rowIndex, 6, (itemsTitles.Count + 2), height: 23);
        rowIndex++;

        // 空       電話：空
        sheet.CreateRow(rowIndex);
        iRow = sheet.GetRow(rowIndex);
        // Row 5 fills only the phone pair, leaving columns 1–4 empty.
        ExcelUtil.SetCell(sheet, iRow, headerCellStyle, " 電話：", 5);
        ExcelUtil.SetCell(sheet, iRow, bodyCellStyle, invoiceObj.Buyer.Phone, 6, true, rowIndex, rowIndex, 6, (itemsTitles.Count + 2), height: 23);
        rowIndex++;

        // 空白欄
        sheet.CreateRow(rowIndex);
        iRow = sheet.GetRow(rowIndex);
        ExcelUtil.SetCell(sheet, iRow, cellStyle, "", 0, false, 0, 0);
        rowIndex++;
        
        #endregion

        #region Header

        var border = NPOI.SS.UserModel.BorderStyle.Thin;
        cellStyle = ExcelUtil.HeaderCellStyle(sheet, NPOI.SS.UserModel.HorizontalAlignment.Center, 0, height: 12, 
            topBorderStyle: border, rightBorderStyle: border, bottomBorderStyle: border, leftBorderStyle: border);
        // 欄位標題
        sheet.CreateRow(rowIndex);
        iRow = sheet.GetRow(rowIndex);
        // Row 7: titles 0..5 go in single cells; the last title (memo) is merged over columns 6..9
        // after those four cells get bordered blanks, so the merged box keeps its borders.
        for (int i = 0; i < itemsTitles.Count; i++)
        {
            if (i == itemsTitles.Count - 1)
            {
                for (var lastCol = i; lastCol <= i + 3; lastCol++)
                {
                    ExcelUtil.SetCell(sheet, iRow, cellStyle, "", lastCol, false, 0, 0);
                }

                ExcelUtil.SetCell(sheet, iRow, cellStyle, itemsTitles[i].Name, i, true, rowIndex, rowIndex, i, i + 3, height: 23);
            }
            else
            {
                ExcelUtil.SetCell(sheet, iRow, cellStyle, itemsTitles[i].Name, i, false, 0, 0, height: 23);
            }            
        }

        #endregion

        #region body

        // Body Style
        var bodyLeftCellStyle = ExcelUtil.BodyCellStyle(sheet, NPOI.SS.UserModel.HorizontalAlignment.Left, 0, 12, 
            topBorderStyle: border, rightBorderStyle: border, bottomBorderStyle: border, leftBorderStyle: border);
        var bodyCenterCellStyle = ExcelUtil.BodyCellStyle(sheet, NPOI.SS.UserModel.HorizontalAlignment.Center, 0, 12,
            topBorderStyle: border, rightBorderStyle: border, bottomBorderStyle: border, leftBorderStyle: border);
        var bodyRightCellStyle = ExcelUtil.BodyCellStyle(sheet, NPOI.SS.UserModel.HorizontalAlignment.Right, 0, 12,
            topBorderStyle: border, rightBorderStyle: border, bottomBorderStyle: border, leftBorderStyle: border);

        // 設置數值格式
        var dataFormat = xssfworkbook.CreateDataFormat();
        // Format codes: quantities with thousands separators and no decimals, unit prices with a
        // dollar sign and four decimals, amounts rounded to whole dollars for display (1234.5
        // shows as $1,235).
        var qtyStyle = ExcelUtil.BodyNumericCellStyle(dataFormat, "#,##0", sheet, false, border, border, border, border);
        var unitPriceStyle = ExcelUtil.BodyNumericCellStyle(dataFormat, "$#,##0.0000", sheet, false, border, border, border, border);
        var subTotalStyle = ExcelUtil.BodyNumericCellStyle(dataFormat, "$#,##0", sheet, false, border, border, border, border);

        // With a null or empty list no item rows are written and the totals row comes straight
        // after the header row.
        if (invoiceObj.List != null && invoiceObj.List.Count > 0)
        {
            var itemNumber = 0;
            foreach (var item in invoiceObj.List)
            {
                // Incrementing first moves off the header row; with two items they land on rows 8
                // and 9.
                rowIndex++;
                sheet.CreateRow(rowIndex);
                iRow = sheet.GetRow(rowIndex);

                itemNumber = itemNumber + 1;

                var j = 0;
                // 項次
                ExcelUtil.SetCell(sheet, iRow, bodyCenterCellStyle, itemNumber.ToString(), j, height: 23);
                j++;
                // JDE料號
                ExcelUtil.SetCell(sheet, iRow, bodyCenterCellStyle, item.ModelNo, j, height: 23);
                j++;
                // 品名
                ExcelUtil.SetCell(sheet, iRow, bodyLeftCellStyle, item.Item, j, height: 23);
                j++;
                // 數量
                ExcelUtil.SetCell(sheet, iRow, qtyStyle, item.Qty, j, false, 0, 0, 0, 0, CellType.Numeric, 23);
                j++;
                // 單價
                ExcelUtil.SetCell(sheet, iRow, unitPriceStyle, item.UnitPrice, j, false, 0, 0, 0, 0, CellType.Numeric, 23);
                j++;
                // 金額
                ExcelUtil.SetCell(sheet, iRow, subTotalStyle, item.Subtotal, j, false, 0, 0, 0, 0, CellType.Numeric, 23);
                j++;
                // 備註
                for (var l = j; l <= j + 3; l++)
                {
                    ExcelUtil.SetCell(sheet, iRow, bodyLeftCellStyle, "", l, false, 0, 0);
                }
                ExcelUtil.SetCell(sheet, iRow, bodyLeftCellStyle, item.Memo, j, true, rowIndex, rowIndex, j, j + 3, height: 23);
            }
        }

        #endregion

        #region footer
        // Totals row: label merged over 0..4 so the subtotal lines up under the amount column 5,
        // then tax label/value at 6/7 and grand total at 8/9.
        rowIndex++;
        sheet.CreateRow(rowIndex);
        iRow = sheet.GetRow(rowIndex);
        // 合計  金額  稅額  總合計
        ExcelUtil.SetCell(sheet, iRow, bodyRightCellStyle, "合計", 0, true, rowIndex, rowIndex, 0, 4, height: 23);
        ExcelUtil.SetCell(sheet, iRow, subTotalStyle, invoiceObj.Subtotal, 5, false, 0, 0, 0, 0, CellType.Numeric, 23);
        ExcelUtil.SetCell(sheet, iRow, bodyRightCellStyle, "稅額", 6, height: 23);
        ExcelUtil.SetCell(sheet, iRow, subTotalStyle, invoiceObj.TotalTax, 7, false, 0, 0, 0, 0, CellType.Numeric, 23);
        ExcelUtil.SetCell(sheet, iRow, bodyRightCellStyle, "總合計", 8, height: 23);
        ExcelUtil.SetCell(sheet, iRow, subTotalStyle, invoiceObj.TotalAmt, 9, false, 0, 0, 0, 0, CellType.Numeric, 23);
        rowIndex++;

        sheet.CreateRow(rowIndex);
        iRow = sheet.GetRow(rowIndex);
        // Count + 3 gives ten bordered blanks for columns 0..9, so every cell of the sign-off grid
        // is outlined before merging.
        for (int i = 0; i < (itemsTitles.Count + 3); i++) 
        {
            ExcelUtil.SetCell(sheet, iRow, bodyCenterCellStyle, "", i, false, 0, 0);
        }

        // This label merges down into the next row, which is why that row also gets bordered
        // blanks before its own merges.
        ExcelUtil.SetCell(sheet, iRow, bodyCenterCellStyle, "請/採購簽核", 0, true, rowIndex, rowIndex + 1, 0, 1, height: 23);
        ExcelUtil.SetCell(sheet, iRow, bodyCenterCellStyle, "核准", 2, true, rowIndex, rowIndex, 2, 3, height: 23);
        ExcelUtil.SetCell(sheet, iRow, bodyCenterCellStyle, "單位主管", 4, true, rowIndex, rowIndex, 4, 5, height: 23);
        ExcelUtil.SetCell(sheet, iRow, bodyCenterCellStyle, "申請人", 6, true, rowIndex, rowIndex, 6, 7, height: 23);
        ExcelUtil.SetCell(sheet, iRow, bodyCenterCellStyle, "承辦人", 8, true, rowIndex, rowIndex, 8, 9, height: 23);
        rowIndex++;

        sheet.CreateRow(rowIndex);
        iRow = sheet.GetRow(rowIndex);
        for (int i = 0; i < (itemsTitles.Count + 3); i++)
        {
            ExcelUtil.SetCell(sheet, iRow, bodyCenterCellStyle, "", i, false, 0, 0);
        }
        // The second sign-off row is 45 high to leave room for signatures under each pair-merged
        // heading.
        ExcelUtil.SetCell(sheet, iRow, bodyCenterCellStyle, "", 2, true, rowIndex, rowIndex, 2, 3, height: 45);
        ExcelUtil.SetCell(sheet, iRow, bodyCenterCellStyle, "", 4, true, rowIndex, rowIndex, 4, 5, height: 45);
        ExcelUtil.SetCell(sheet, iRow, bodyCenterCellStyle, "", 6, true, rowIndex, rowIndex, 6, 7, height: 45);
        ExcelUtil.SetCell(sheet, iRow, bodyCenterCellStyle, "", 8, true, rowIndex, rowIndex, 8, 9, height: 45);
        rowIndex++;

        //製表
        sheet.CreateRow(rowIndex);
        iRow = sheet.GetRow(rowIndex);
        cellStyle = ExcelUtil.BodyCellStyle(sheet, NPOI.SS.UserModel.HorizontalAlignment.Right, 0, 10);
        // Final timestamp row merged across all ten columns; with two items the rows run 10
        // totals, 11–12 sign-off, 13 timestamp.
        ExcelUtil.SetCell(sheet, iRow, cellStyle, $"{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")} 製表", 0, true, rowIndex, rowIndex, 0, itemsTitles.Count + 2, height: 20);

        
        #endregion
    }
    #endregion

    /// <summary>
    /// Builds an InvoiceBuyer; with neither argument it returns an empty InvoiceBuyer rather than
    /// null.
    /// </summary>
    public static InvoiceBuyer SetInvoiceBuyer(Market market, Store store = null)
    {
        InvoiceBuyer invoiceBuyer = new InvoiceBuyer();

        if (market != null)
        {
            // Only the market supplies invoice type and bill type; the store block below leaves
            // both as the market set them.
            invoiceBuyer = new InvoiceBuyer
            {
                Title = market.Title,
                TaxNo = market.TaxNo,
                Phone = market.Phone,
                County = market.County,
                City = market.City,
                Address = market.Address,
                EN_InvoiceType = market.EN_InvoiceType,
                EN_BillType = market.EN_BillType,
            };
        }

        // Store fields overwrite the market's unconditionally, even when null or empty, unlike
        // SetMarketHeader which keeps market values when the store's are empty.
        if (store != null)
        {
            invoiceBuyer.Title = store.Title;
            invoiceBuyer.TaxNo = store.TaxNo;
            invoiceBuyer.Phone = store.Phone;
            invoiceBuyer.County = store.County;
            invoiceBuyer.City = store.City;
            invoiceBuyer.Address = store.Address;
        }

        return invoiceBuyer;
    }
}
