/*
 * Writes two worksheets of a rental report into a caller-supplied NPOI XSSF workbook.
 * SetRentalSheet puts a 44-column header on row 0 and then writes one row per rental list item.
 * For each cell it chooses between the real value, a blank or "--", based on the item's rental
 * purpose, order source, invoice type and bill type. SetRentalRentalSheet writes a three-column
 * channel/store/count sheet, where each channel name is merged down over the rows of its stores.
 * Each method adds a sheet by a fixed name, so calling either one twice on the same workbook would
 * try to create a duplicate sheet name.
 */
using System.Collections.Generic;
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.Export;
using static ZendeVio.Admin.Models.Report.Rental.Result;
using ListItem = ZendeVio.Admin.Models.Report.Rental.Result.ListItem;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace ZendeVio.Admin.Services
{
    public partial class ReportService : IReportService
    {
    #region ReportService(緦表、門市清單)

    /// <summary>
    /// Builds the 緦表 sheet from the rental list. Row 0 is the header, and item n of ltRes goes to
    /// row n+1. A null or empty list leaves a sheet with only the header row.
    /// </summary>
    private void SetRentalSheet(XSSFWorkbook xssfworkbook, List<ListItem> ltRes)
    {
        Velvevio.Debug.AppendLog("==== SetRentalSheet ====");

        // The sheet is created in the caller's workbook, which keeps ownership of it and saves or
        // streams it.
        var sheet = xssfworkbook.CreateSheet("緦表");

        // Column order here is the contract for the body loop below, which writes cells by a
        // running index rather than by name. Adding, removing or reordering a title means changing
        // the matching SetCell calls, or the data shifts under the wrong headings.
        var ltTitle = new List<ItemsTitle>()
        {
            new ItemsTitle { Name = "訂單", Width = 10 },
            new ItemsTitle { Name = "來源", Width = 15 },
            new ItemsTitle { Name = "租借目的", Width = 15 },
            new ItemsTitle { Name = "接單門市", Width = 30 },
            new ItemsTitle { Name = "建立日", Width = 15 },
            new ItemsTitle { Name = "門市對帳", Width = 15 },
            new ItemsTitle { Name = "運費對帳", Width = 15 },
            new ItemsTitle { Name = "訂單編號", Width = 22 },
            new ItemsTitle { Name = "承租姓名", Width = 15 },
            new ItemsTitle { Name = "Email", Width = 30 },
            new ItemsTitle { Name = "承租電話", Width = 15 },
            new ItemsTitle { Name = "運送方式", Width = 20 },
            new ItemsTitle { Name = "使用人姓名", Width = 15 },
            new ItemsTitle { Name = "使用人電話", Width = 15 },
            new ItemsTitle { Name = "運送地址", Width = 40 },
            new ItemsTitle { Name = "回收地址", Width = 40 },
            new ItemsTitle { Name = "產品大分類", Width = 15 },
            new ItemsTitle { Name = "產品小分類", Width = 15 },
            new ItemsTitle { Name = "類型", Width = 10 },
            new ItemsTitle { Name = "型號", Width = 30 },
            new ItemsTitle { Name = "座寬", Width = 10 },
            new ItemsTitle { Name = "產編", Width = 20 },
            new ItemsTitle { Name = "狀態", Width = 15 },
            new ItemsTitle { Name = "起租/起展日", Width = 15 },
            new ItemsTitle { Name = "退租/退展日", Width = 15 },
            new ItemsTitle { Name = "數量", Width = 15 },
            new ItemsTitle { Name = "租金/售價", Width = 15 },
            new ItemsTitle { Name = "期數", Width = 15 },
            new ItemsTitle { Name = "耗材", Width = 15 },
            new ItemsTitle { Name = "押金", Width = 15 },
            new ItemsTitle { Name = "運費", Width = 15 },
            new ItemsTitle { Name = "出貨點", Width = 10 },
            new ItemsTitle { Name = "付款方式", Width = 15 },
            new ItemsTitle { Name = "付款狀態", Width = 15 },
            new ItemsTitle { Name = "發票格式", Width = 15 },
            new ItemsTitle { Name = "統編", Width = 15 },
            new ItemsTitle { Name = "公司名稱", Width = 30 },
            new ItemsTitle { Name = "索取方式", Width = 15 },
            new ItemsTitle { Name = "手機條碼載具", Width = 15 },
            new ItemsTitle { Name = "發票收件人姓名", Width = 15 },
            new ItemsTitle { Name = "發票收件人電話", Width = 15 },
            new ItemsTitle { Name = "發票寄送地址", Width = 40 },
            new ItemsTitle { Name = "其它費用", Width = 30 },
            new ItemsTitle { Name = "備註", Width = 30 },
        };


        for (int i = 0; i < ltTitle.Count; i++)
        {
            // NPOI column widths are in 1/256 of a character width, so a width of 15 becomes 3840
            // units, about fifteen characters wide.
            sheet.SetColumnWidth(i, ltTitle[i].Width * 256);
        }

        // The header style is created once and shared by every header cell, rather than being
        // created per cell.
        var headerStyle = Velvevio.ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, fontSize: 12, isBold: true);
        sheet.CreateRow(0);
        var row = sheet.CreateRow(0); // 建立標題列
        for (int i = 0; i < ltTitle.Count; i++)
        {
            Velvevio.ExcelUtil.SetCell(sheet, row, headerStyle, ltTitle[i].Name, i);
        }

        // Body styles and the numeric format are built only when there is data, so an empty report
        // adds no extra cell styles to the workbook.
        if (ltRes != null && ltRes.Count > 0)
        {
            var bodyStyle = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Left, fontSize: 12);
            var bodyCenterStyle = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Center, fontSize: 12);
            var bodyRightStyle = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, fontSize: 12);
            var dataFormat_1 = xssfworkbook.CreateDataFormat();
            // The "#,##0" format shows whole numbers with thousands separators, so 12000 is
            // displayed as 12,000. Qty, unit price, consumable fee, deposit and freight are
            // written as numbers with this style, so they stay numeric in the spreadsheet.
            var bodyRightNum_1000Style = Velvevio.ExcelUtil.BodyNumericCellStyle(dataFormat_1, "#,##0", sheet);

            // Data rows start at 1 because row 0 holds the titles.
            int idx = 1;
            foreach (var item in ltRes)
            {
                // The row is created and then fetched back by index, so row always refers to the
                // current data row.
                sheet.CreateRow(idx);
                row = sheet.GetRow(idx);

                // cellIdx walks left to right through all 44 columns. Every branch below writes
                // the same number of cells, so each row ends at column 43, the 備註 column, whatever
                // path it takes.
                int cellIdx = 0;
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, item.TypeString, cellIdx);
                cellIdx++;
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, item.SourceString, cellIdx);
                cellIdx++;
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, item.RentedForString, cellIdx);
                cellIdx++;
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, item.OwnerStoreName, cellIdx);
                cellIdx++;
                // Dates are formatted as text, so the cell shows, for example, 2024-03-05 and is
                // not stored as an Excel date.
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyCenterStyle, item.CreateDatetime.ToString("yyyy-MM-dd"), cellIdx);
                cellIdx++;
                // A missing reconciliation month shows "--", and a set month is shown as year and
                // month only, such as 2024-03.
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyCenterStyle, !item.VerifiedMonth.HasValue ? "--" : item.VerifiedMonth.Value.ToString("yyyy-MM"), cellIdx);
                cellIdx++;
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyCenterStyle, !item.FreightVerifiedMonth.HasValue ? "--" : item.FreightVerifiedMonth.Value.ToString("yyyy-MM"), cellIdx);
                cellIdx++;
                // The order number and the phone numbers below are forced to string cells, so
                // digit-only values keep leading zeros and are not turned into numbers.
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, item.OrderNum, cellIdx, cellType: CellType.String);
                cellIdx++;
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, item.TenantName, cellIdx);
                cellIdx++;
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, item.Email, cellIdx);
                cellIdx++;
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, item.TenantMobile, cellIdx, cellType: CellType.String);
                cellIdx++;
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, item.ShippingMethodString, cellIdx);
                cellIdx++;
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, item.DeliveryReceiver, cellIdx);
                cellIdx++;
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, item.DeliveryMobile, cellIdx, cellType: CellType.String);
                cellIdx++;
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, item.DeliveryAddress, cellIdx);
                cellIdx++;
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, item.TakebackAddress, cellIdx);
                cellIdx++;
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, item.ParentCategoryName, cellIdx);
                cellIdx++;
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, item.CategoryName, cellIdx);
                cellIdx++;
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, item.BuyTypeString, cellIdx);
                cellIdx++;
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, item.ProductCode, cellIdx);
                cellIdx++;
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, item.SeatWidthAttrName, cellIdx);
                cellIdx++;
                // propertyNoList is a scratch string that is reused for several later columns. It
                // is reset before each use, so a leftover value never leaks into the wrong column.
                var propertyNoList = "";
                if (item.ltStocks != null && item.ltStocks.Count > 0)
                {
                    for (int i = 0; i < item.ltStocks.Count; i++)
                    {
                        var s = item.ltStocks[i];
                        if (i > 0)
                        {
                            // Several property numbers share one cell, separated by "\r". Stocks
                            // A1 and A2 give "A1\rA2", and no stocks give an empty cell.
                            propertyNoList += "\r";
                        }
                        propertyNoList += s.PropertyNo;
                    }
                }
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, propertyNoList, cellIdx);
                cellIdx++;
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, item.DetailStatusString, cellIdx);
                cellIdx++;
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyCenterStyle, !item.StartDate.HasValue ? "" : item.StartDate.Value.ToString("yyyy-MM-dd"), cellIdx);
                cellIdx++;
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyCenterStyle, !item.EndDate.HasValue ? "" : item.EndDate.Value.ToString("yyyy-MM-dd"), cellIdx);
                cellIdx++;
                // Quantity is written in every row with the thousands format, unlike the money
                // columns that depend on the rental purpose.
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyRightNum_1000Style, item.Qty, cellIdx, cellType: CellType.Numeric);
                cellIdx++;
                // The unit price is numeric only for customer rentals (客人租用). Every other purpose gets an
                // empty text cell.
                if (item.RentedFor == Core.Enums.OrderMain.RentedFor.客人租用)
                {
                    Velvevio.ExcelUtil.SetCell(sheet, row, bodyRightNum_1000Style, item.UnitPrice, cellIdx, cellType: CellType.Numeric);
                }
                else
                {
                    Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, "", cellIdx);
                }
                // The period cell defaults to empty for buy types other than the two rental types
                // checked below.
                propertyNoList = "";
                // The period is shown only for main-product rental and add-on rental lines. It is the quantity plus the
                // first character of the period type. For example, PeriodQty 3 with a period type
                // string gives "3" followed by that string's first character. Substring(0, 1)
                // throws if PeriodTypeString is empty.
                if (item.BuyType == Core.Enums.OrderDetail.BuyType.租借_主產品 || (int)item.BuyType == (int)Core.Enums.OrderDetail.BuyType.加租_配件耗材)
                {
                    propertyNoList = item.PeriodQty.ToString("N0") + item.PeriodTypeString.Substring(0, 1);
                }
                // From this point on, cellIdx is advanced before each write, not after as in the
                // columns above. Keep this pattern when inserting cells here, or two cells will
                // land in the same column.
                cellIdx++;
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyCenterStyle, propertyNoList, cellIdx);
                // Consumable fee, deposit and freight are filled only for customer rentals. Otherwise
                // three blank cells keep the column count unchanged.
                if (item.RentedFor == Core.Enums.OrderMain.RentedFor.客人租用)
                {
                    cellIdx++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, bodyRightNum_1000Style, item.ConsumableFee, cellIdx, cellType: CellType.Numeric);
                    cellIdx++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, bodyRightNum_1000Style, item.Deposit, cellIdx, cellType: CellType.Numeric);
                    cellIdx++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, bodyRightNum_1000Style, item.Freightage, cellIdx, cellType: CellType.Numeric);
                }
                else
                {
                    cellIdx++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, "", cellIdx);
                    cellIdx++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, "", cellIdx);
                    cellIdx++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, "", cellIdx);
                }
                cellIdx++;
                // The ship place is written for every row, whatever the source or rental purpose.
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, item.ShipPlaceString, cellIdx, cellType: CellType.String);
                // Payment method, payment status and invoice format apply only to direct-customer (直客)
                // orders. Other sources show "--" in all three columns.
                if (item.Source == Core.Enums.OrderMain.Source.直客)
                {
                    cellIdx++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, bodyCenterStyle, item.PayMethodString, cellIdx);
                    cellIdx++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, bodyCenterStyle, item.PaymentStatusString, cellIdx);
                    cellIdx++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, bodyCenterStyle, item.InvoiceTypeString, cellIdx);
                }
                else
                {
                    cellIdx++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, bodyCenterStyle, "--", cellIdx);
                    cellIdx++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, bodyCenterStyle, "--", cellIdx);
                    cellIdx++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, bodyCenterStyle, "--", cellIdx);
                }

                // The tax number and company name are shown only for direct-customer orders with a
                // 三聯式 invoice. Everything else shows "--" in both columns.
                if ((item.Source == Core.Enums.OrderMain.Source.直客) && item.InvoiceType == Core.Enums.OrderMain.InvoiceType.三聯式)
                {
                    cellIdx++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, item.InvoiceTaxNo, cellIdx);
                    cellIdx++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, item.InvoiceTitle, cellIdx);
                }
                else
                {
                    cellIdx++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, "--", cellIdx);
                    cellIdx++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, "--", cellIdx);
                }
                // The bill type is shown for direct-customer orders, and "--" for every other
                // source.
                propertyNoList = "--";
                if (item.Source == Core.Enums.OrderMain.Source.直客)
                {
                    propertyNoList = item.BillTypeString;
                }
                cellIdx++;
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyCenterStyle, propertyNoList, cellIdx);

                // The carrier column defaults to "--". It changes only when both the source check
                // and the bill type check below pass.
                propertyNoList = "--";
                if (item.Source == Core.Enums.OrderMain.Source.直客)
                {
                    // The mobile barcode carrier is shown only for the electronic (電子) bill type. Other bill
                    // types and sources show "--".
                    if (item.BillType == Core.Enums.OrderMain.BillType.電子)
                    {
                        propertyNoList = item.MobileBarcode;
                    }
                }
                cellIdx++;
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, propertyNoList, cellIdx);

                // Invoice receiver, phone and address are filled only for direct-customer orders
                // with the paper (紙本) bill type. Every other combination writes "--" in all three
                // columns.
                if (item.Source == Core.Enums.OrderMain.Source.直客)
                {
                    if (item.BillType == Core.Enums.OrderMain.BillType.紙本)
                    {
                        cellIdx++;
                        Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, item.InvoiceReceiver, cellIdx);
                        cellIdx++;
                        Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, item.InvoiceMobile, cellIdx, cellType: CellType.String);
                        cellIdx++;
                        Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, item.InvoiceAddress, cellIdx);
                    }
                    else
                    {
                        cellIdx++;
                        Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, "--", cellIdx);
                        cellIdx++;
                        Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, "--", cellIdx);
                        cellIdx++;
                        Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, "--", cellIdx);
                    }
                }
                else
                {
                    cellIdx++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, "--", cellIdx);
                    cellIdx++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, "--", cellIdx);
                    cellIdx++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, "--", cellIdx);
                }

                // Other fees are joined into one cell, one fee per "\r"-separated entry. Each
                // entry is the fee type text followed by the fee formatted with N0. A type text X
                // with fee 1500 gives "X1,500" in a culture that uses comma grouping, and no fees
                // give an empty cell.
                propertyNoList = "";
                if (item.ltOthers != null && item.ltOthers.Count > 0)
                {
                    for (int i = 0; i < item.ltOthers.Count; i++)
                    {
                        var o = item.ltOthers[i];
                        if (i > 0)
                        {
                            propertyNoList += "\r";
                        }
                        propertyNoList += o.TypeString + o.Fee.ToString("N0");
                    }
                }
                // The other-fees cell and the remark are the last two columns and are written for
                // every row.
                cellIdx++;
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, propertyNoList, cellIdx);
                cellIdx++;
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, item.Remark, cellIdx);
                // Advance to the next sheet row only after the whole item has been written.
                idx++;
            }
        }
    }

    /// <summary>
    /// Builds the 門市清單 sheet. Each MarketItem is a channel with a list of stores. The channel name
    /// goes in column 0, and each store's name and count go on their own rows in columns 1 and 2.
    /// </summary>
    private void SetRentalRentalSheet(XSSFWorkbook xssfworkbook, List<MarketItem> ltRes)
    {
        Velvevio.Debug.AppendLog("==== SetRentalRentalSheet ====");

        var sheet = xssfworkbook.CreateSheet("門市清單");

        // This sheet has only three columns: channel, store and count. Column 0 is merged
        // vertically for channels that have more than one store.
        var ltTitle = new List<ItemsTitle>()
        {
            new ItemsTitle { Name = "通路", Width = 50 },
            new ItemsTitle { Name = "門市", Width = 30 },
            new ItemsTitle { Name = "數量", Width = 10 },
        };
        for (int i = 0; i < ltTitle.Count; i++)
        {
            sheet.SetColumnWidth(i, ltTitle[i].Width * 256);
        }

        var headerStyle = Velvevio.ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, fontSize: 12, isBold: true);
        sheet.CreateRow(0);
        var row = sheet.CreateRow(0); // 建立標題列
        for (int i = 0; i < ltTitle.Count; i++)
        {
            Velvevio.ExcelUtil.SetCell(sheet, row, headerStyle, ltTitle[i].Name, i);
        }


        // As in the main sheet, body styles are created only when there are items. A null or empty
        // list leaves a header-only sheet.
        if (ltRes != null && ltRes.Count > 0)
        {
            var bodyStyle = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Left, fontSize: 12);
            var dataFormat_1 = xssfworkbook.CreateDataFormat();
            var bodyRightNum_1000Style = Velvevio.ExcelUtil.BodyNumericCellStyle(dataFormat_1, "#,##0", sheet);

            // idx is the next free sheet row. It advances by one for each store, so channels are
            // stacked one after another.
            int idx = 1;
            foreach (var item in ltRes)
            {
                // All rows for this channel are created before any cell is written, because the
                // merged channel cell and the store loop both fetch existing rows by index.
                for (int i = 0; i < item.List.Count; i++)
                {
                    sheet.CreateRow(idx + i);
                }
                // row is set to the channel's first row, which holds the channel name and also the
                // first store.
                row = sheet.GetRow(idx);

                int cellIdx = 0;
                // The channel cell is merged only when there is more than one store. For example,
                // with idx 1 and three stores, the merged range is rows 1 to 3 of column 0, and
                // idx ends at 4. With a single store, no merge is done and only that one cell is
                // written.
                Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, item.Name, cellIdx, 
                    withMerged: (item.List.Count > 1), firstRow: idx, lastRow: idx + item.List.Count - 1, firstCol: cellIdx, lastCol: cellIdx);

                // Each store takes the next row, starting with the channel's first row. idx
                // therefore moves past the channel's block as the stores are written.
                foreach (var store in item.List)
                {
                    row = sheet.GetRow(idx);

                    cellIdx = 1;
                    Velvevio.ExcelUtil.SetCell(sheet, row, bodyStyle, store.Name, cellIdx);
                    cellIdx = 2;
                    // The store count uses the thousands-separated numeric style, so a count of
                    // 1200 is shown as 1,200.
                    Velvevio.ExcelUtil.SetCell(sheet, row, bodyRightNum_1000Style, store.Count, cellIdx);

                    // Incrementing here moves idx to the row for the next store. After the last
                    // store, it points to the first row for the next channel.
                    idx++;
                }
            }
        }

    }

    #endregion
    }
}
