/*
 * Builds the admin sale-order report and the rent-to-sale sheet in this part of ReportService.
 * GetSaleOrderList and GetExportSaleOrders both call the async GetSaleOrders overload, which
 * queries the read-only sales report view by shipping-date range and verification state. They then
 * pass the rows to the synchronous overload, which turns each one into a Resultltem. The export
 * path then writes those items into a new XSSF workbook through SetSaleOrderSheet: fixed header,
 * title, date range, column headers, one row per item and a totals row. Separately,
 * GetRentToSaleList fills in category, parent category and seat-width names on caller-supplied
 * ResultItem records, and SetRentToSaleListSheet writes such records into their own sheet.
 */
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.Export;
using static ZendeVio.Admin.Models.Report.SaleOrder;
using Velvevio;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static ZendeVio.Admin.Models.ReportService.RentToSale;
using Query = ZendeVio.Admin.Models.Report.SaleOrder.Query;

namespace ZendeVio.Admin.Services
{
    public partial class ReportService : IReportService
    {
        /// <summary>
        /// Returns a new list holding the same entity objects, changed in place, in input order.
        /// Null or empty input gives an empty list. Categories, parent categories, attributes and
        /// repair records are each loaded once before the loop and then matched in memory.
        /// </summary>
        public async Task<List<ResultItem>> GetRentToSaleList(List<ResultItem> entities)
        {
            var ltRes = new List<ResultItem>();
            if (entities != null && entities.Count > 0)
            {
                var ltCategoryIds = entities.Select(o => o.CategoryId).Distinct().ToList();  //非同步apply時要先轉
                // Categories with a DeleteDatetime are left out, so an entity whose category is
                // deleted or missing keeps whatever CategoryName and ParentCategoryId it came in
                // with.
                var ltCategoryAll = await _categoryRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltCategoryIds.Contains(r.Id)).ToListAsync();
                var ltParentCategoryIds = ltCategoryAll.Select(o => o.ParentId).Distinct().ToList();  //非同步apply時要先轉
                var ltParentCategoryAll = await _categoryRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltParentCategoryIds.Contains(r.Id)).ToListAsync();
                var ltAttributesAll = await _productService.GetProductAttributes();

                var ltStockRepairing = await _stockRepairingRepo.ReadOnly().Where(r => r.DeleteDatetime == null && entities.Select(o => o.StockId).Contains(r.StockId)).ToListAsync();

                foreach (var entity in entities)
                {

                    // Matching is by id against the preloaded list, so no query runs inside the
                    // loop.
                    var category = ltCategoryAll.FirstOrDefault(o => o.Id == entity.CategoryId);
                    if (category != null)
                    {
                        entity.CategoryName = category.Name;
                        entity.ParentCategoryId = category.ParentId;

                        var parentCategory = ltParentCategoryAll.FirstOrDefault(o => o.Id == category.ParentId);
                        if (parentCategory != null)
                        {
                            entity.ParentCategoryName = parentCategory.Name;
                        }
                    }

                    // Ids of zero or below skip the lookup. A match needs both the seat-width
                    // attribute type and the id, so an id that belongs to another attribute type
                    // leaves SeatWidthAttrName unchanged.
                    if (entity.SeatWidthAttrId > 0)
                    {
                        var seatWidthAttribute = ltAttributesAll.FirstOrDefault(o => o.EN_Type == (int)ZendeVio.Core.Enums.ProductAttributes.Type.座寬 && o.Id == entity.SeatWidthAttrId);
                        if (seatWidthAttribute != null)
                        {
                            entity.SeatWidthAttrName = seatWidthAttribute.Name;
                        }
                    }

                    var ltStockRepairingFilter = ltStockRepairing.Where(o => o.StockId == entity.StockId);

                    // Every entity is added whether or not any lookup matched, so the output count
                    // always equals the input count.
                    ltRes.Add(entity);
                }
            }

            return ltRes;
        }

        /// <summary>
        /// 租轉售記錄
        /// </summary>
        /// <param name="xssfworkbook"></param>
        /// <param name="ltRes"></param>
        public void SetRentToSaleListSheet(XSSFWorkbook xssfworkbook, List<ResultItem> ltRes, List<ItemsTitle> cols)
        {

            // The cols list drives only the column widths, the header cells and the footer merge
            // width. The body always writes 17 cells at indexes 0 to 16 in a fixed order, so
            // headers line up with values only when cols lists them in that same order.
            Debug.AppendLog("==== SetRentToSaleListSheet ====", true);

            string name = "租轉售記錄";
            var sheet = xssfworkbook.CreateSheet(name);

            //set sheet col width
            for (int i = 0; i < cols.Count; i++)
            {
                // NPOI column width is in 1/256ths of a character, so a Width of 20 becomes 5120,
                // about 20 characters wide.
                sheet.SetColumnWidth(i, 256 * cols[i].Width);
            };

            var index = 0;

            //row 1_Header
            var headerBackgroundColor = IndexedColors.White.Index;
            var headerFontColor = IndexedColors.Grey50Percent.Index;
            var headerBorder = BorderStyle.Thin;
            var headerStyle = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, headerFontColor, 12, headerBackgroundColor, true, headerBorder, headerBorder, headerBorder, headerBorder, VerticalAlignment.Center);
            // CreateRow adds the row at the current index, and GetRow then fetches that same row
            // to write its cells.
            sheet.CreateRow(index);
            var row = sheet.GetRow(index);
            for (int i = 0; i < cols.Count; i++)
            {
                ExcelUtil.SetCell(sheet, row, headerStyle, cols[i].Name, i, false);
            }

            var dataFormat = xssfworkbook.CreateDataFormat();

            //row 2_Body
            if (ltRes != null && ltRes.Count > 0)
            {
                // All body styles use the same thin border as the header so that the grid looks
                // continuous. Each of the three differs only in horizontal alignment.
                var bodyStyle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Left, fontSize: 12, borderTop: headerBorder, borderBottom: headerBorder, borderLeft: headerBorder, borderRight: headerBorder);
                var bodyCenterStyle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Center, fontSize: 12, borderTop: headerBorder, borderBottom: headerBorder, borderLeft: headerBorder, borderRight: headerBorder);
                var bodyRightStyle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, fontSize: 12, borderTop: headerBorder, borderBottom: headerBorder, borderLeft: headerBorder, borderRight: headerBorder);
                var priceStyle = ExcelUtil.BodyNumericCellStyle(dataFormat, "#,##0", sheet, borderTop: headerBorder, borderBottom: headerBorder, borderLeft: headerBorder, borderRight: headerBorder);
                foreach (var data in ltRes)
                {
                    // Body rows start at 1, right under the header at row 0. The index is raised
                    // before each row so that it always points at the last row written.
                    index++;
                    sheet.CreateRow(index);
                    row = sheet.GetRow(index);


                    var i = 0;


                    ExcelUtil.SetCell(sheet, row, bodyStyle, data.ParentCategoryName, i, false); //類型
                    i++;
                    ExcelUtil.SetCell(sheet, row, bodyStyle, data.CategoryName, i, false); //型號
                    i++;
                    ExcelUtil.SetCell(sheet, row, bodyStyle, data.ProductCode, i, false); //辨識碼
                    i++;
                    ExcelUtil.SetCell(sheet, row, bodyStyle, data.PropertyNo, i, false); //財產編號
                    i++;
                    ExcelUtil.SetCell(sheet, row, bodyStyle, data.SeatWidthAttrName, i, false); //座寬屬性
                    i++;
                    ExcelUtil.SetCell(sheet, row, bodyCenterStyle, data.PayMethodString, i, false); //付款方式
                    i++;
                    ExcelUtil.SetCell(sheet, row, bodyCenterStyle, data.PaymentStatusString, i, false); //付款狀態
                    i++;
                    // A missing payment date gives an empty text cell rather than a blank numeric
                    // one.
                    var paymentDateString = data.PaymentDatetime.HasValue ? data.PaymentDatetime.Value.ToString("yyyy/MM/dd") : "";
                    ExcelUtil.SetCell(sheet, row, bodyCenterStyle, paymentDateString, i, false); //付款日期
                    i++;
                    // Amount is written as a numeric cell. Because merge is false, the four zero
                    // arguments are not used as a merge range.
                    ExcelUtil.SetCell(sheet, row, bodyRightStyle, data.Amount, i, false, 0, 0, 0, 0, CellType.Numeric); //實付金額
                    i++;
                    ExcelUtil.SetCell(sheet, row, bodyCenterStyle, data.InvoiceTypeString, i, false); //發票類型
                    i++;
                    ExcelUtil.SetCell(sheet, row, bodyStyle, data.InvoiceTaxNo, i, false); //格式 - 統一編號
                    i++;
                    ExcelUtil.SetCell(sheet, row, bodyStyle, data.InvoiceTitle, i, false); //格式 - 抬頭
                    i++;
                    ExcelUtil.SetCell(sheet, row, bodyCenterStyle, data.BillTypeString, i, false); //帳單類型
                    i++;
                    ExcelUtil.SetCell(sheet, row, bodyStyle, data.Receiver, i, false); //收件人
                    i++;
                    ExcelUtil.SetCell(sheet, row, bodyStyle, data.Mobile, i, false); //收件電話
                    i++;
                    // County, city and address are joined with no separator. In C#, a null part
                    // joins as empty text.
                    ExcelUtil.SetCell(sheet, row, bodyStyle, data.County + data.City + data.Address, i, false); //收件地址
                    i++;
                    ExcelUtil.SetCell(sheet, row, bodyStyle, data.MobileBarcode, i, false); //發票載具
                }

                //last row
                index++;
                sheet.CreateRow(index);
                row = sheet.GetRow(index);
                var bodyRightNoBorderStyle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, fontSize: 10);

                // The timestamp cell is merged across the full width, from column 0 to cols.Count
                // - 1, at height 20, using local server time.
                ExcelUtil.SetCell(sheet, row, bodyRightNoBorderStyle, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " 製表", 0, true, index, index, 0, cols.Count - 1, null, 20);

            }
        }


        /// <summary>
        /// 取得銷售報表列表
        /// </summary>
        /// <param name="postBody"></param>
        /// <returns></returns>
        public async Task<object> GetSaleOrderList(Query postBody)
        {
            // Loads the filtered view rows and converts them. Any exception is logged and rethrown
            // with throw, which keeps the original stack trace for the caller.
            Debug.AppendLog("=================================== 銷售報表 ReportService.GetSaleOrderList ====================================", true);

            try
            {
                var ltAllOrders = await GetSaleOrders(postBody);

                // Because the argument is a List of VSaleOrdersReport, overload resolution picks
                // the synchronous converter here, not the query method.
                return GetSaleOrders(ltAllOrders);

            }
            catch (Exception ex)
            {
                Debug.AppendLog(ex.ToString(), true);
                throw;
            }
        }

        private async Task<List<VSaleOrdersReport>> GetSaleOrders(Query postBody)
        {
            // StartDate is inclusive. EndDate plus one day is exclusive, so when EndDate is a
            // midnight value its whole day is included. A Verified value below zero means no
            // filter. Zero or above must match EN_Verified exactly. Rows are ordered by
            // OrderDetailId so the list and the export share the same order.
            var query = _saleOrdersReportRepo.ReadOnly().Where(r => r.ShippingDate >= postBody.StartDate && r.ShippingDate < postBody.EndDate.AddDays(1)
                && (postBody.Verified < 0 //全部
                    || (postBody.Verified >= 0 //1:不通過 2:通過
                            && r.EN_Verified == postBody.Verified)))
                .OrderBy(o => o.OrderDetailId);

            // Logs the SQL that EF Core generates for the query before it runs, so that the filter
            // can be checked in the log.
            Debug.AppendLog(query.ToQueryString(), false);
            Debug.AppendLog("\r\n", false);

            // 全部資料
            var ltAllOrders = await query.ToListAsync();

            return ltAllOrders;
        }

        /// <summary>
        /// Fills a new Resultltem from each view row through ConvertHelper.Reflection, keeping the
        /// query order. Empty input gives an empty list. Errors are logged and rethrown.
        /// </summary>
        private List<Resultltem> GetSaleOrders(List<VSaleOrdersReport> ltAllOrders)
        {
            Debug.AppendLog("---- GetSaleOrders ----", true);

            // 轉換成需要的結果物件
            var ltRes = new List<Resultltem>();
            try
            {
                foreach (var e in ltAllOrders)
                {
                    var dto = new Resultltem();
                    ConvertHelper.Reflection(dto, e);
                    ltRes.Add(dto);
                }

                return ltRes;
            }
            catch (Exception ex)
            {
                Debug.AppendLog(ex.ToString(), true);
                throw;
            }
        }

        /// <summary>
        /// Returns the filled workbook without saving it. Writing it to a stream or file is left to
        /// the caller.
        /// </summary>
        public async Task<XSSFWorkbook> GetExportSaleOrders(Query postBody)
        {

            try
            {
                Debug.AppendLog("=================================== ReportService.GetExportSaleOrders ====================================", true);

                // A fresh workbook is needed because SetSaleOrderSheet creates its sheet under a
                // fixed name.
                var xssfworkbook = new XSSFWorkbook();

                var ltAllOrders = await GetSaleOrders(postBody);
                var ltRes = GetSaleOrders(ltAllOrders);

                // Uses the same query and conversion as GetSaleOrderList, so the export rows match
                // the on-screen list for the same Query.
                await SetSaleOrderSheet(xssfworkbook, postBody, ltRes);

                return xssfworkbook;

            }
            catch (Exception ex)
            {
                Debug.AppendLog(ex.ToString(), true);
                throw;
            }
        }

        /// <summary>
        /// Fixes the layout at nine columns. Rows go in this order: the shared fixed header, a
        /// title merged over all columns, the date range plus a timestamp, column headers, one row
        /// per item, and a bold totals row.
        /// </summary>
        private async Task SetSaleOrderSheet(XSSFWorkbook xssfworkbook, Query postBody, List<Resultltem> ltRes)
        {

            Debug.AppendLog("==== SetSaleOrderSheet ====", true);

            string name = "銷售報表";
            var sheet = xssfworkbook.CreateSheet(name);
            var cols = new List<ItemsTitle>() {
                    new ItemsTitle(){ Name="項目", Width=35 }, // 1
                    new ItemsTitle(){ Name="座寬", Width=10 }, // 2
                    new ItemsTitle(){ Name="收件人", Width=20 }, // 3
                    new ItemsTitle(){ Name="出貨日", Width=15 }, // 4
                    new ItemsTitle(){ Name="售價", Width=10 }, // 5
                    new ItemsTitle(){ Name="數量", Width=10 }, // 6
                    new ItemsTitle(){ Name="小計", Width=10 }, // 7
                    new ItemsTitle(){ Name="出貨單號", Width=25} ,// 8
                    new ItemsTitle(){ Name="備註", Width=30}
                };

            for (int i = 0; i < cols.Count; i++)
            {
                // Same unit as in the rent-to-sale sheet: 256 per character, so the 35-wide first
                // column becomes 8960.
                sheet.SetColumnWidth(i, 256 * cols[i].Width);
            };

            var index = 0;

            // SetFixHeader returns the last row index it used, and the next step moves one row
            // below it.
            index = await _reportHelperService.SetFixHeader(sheet, index);

            index++;
            sheet.CreateRow(index);
            var row = sheet.GetRow(index);

            var noBorder = BorderStyle.None;

            var headerBackgroundColor = IndexedColors.White.Index;
            var headerFontColor = IndexedColors.Grey50Percent.Index;
            var headerBorder = BorderStyle.Thin;
            var headerStyle = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, IndexedColors.White.Index, 14, -1, true, noBorder, noBorder, noBorder, noBorder, VerticalAlignment.Center);

            // The title is merged from column 0 to cols.Count - 1, which is column 8 for these
            // nine columns, at row height 20.
            ExcelUtil.SetCell(sheet, row, headerStyle, "銷售報表", 0, true, index, index, 0, cols.Count-1, null, 20);

            index++;
            sheet.CreateRow(index);
            row = sheet.GetRow(index);

            //出貨日期
            var bodyStyle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Left, fontSize: 10);
            var shippingDate = "出貨日期：" + postBody.StartDate.ToString("yyyy/MM/dd") + " ~ " + postBody.EndDate.ToString("yyyy/MM/dd");
            // The date range is merged only over columns 0 to 7, which leaves column 8 free for
            // the timestamp written next on the same row.
            ExcelUtil.SetCell(sheet, row, bodyStyle, shippingDate, 0, true, index, index, 0, 7,null,20);

            var bodyRightNoBorderStyle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right,fontSize:10);

            // Goes into the last column, right-aligned and not merged, so it sits at the right
            // edge of the date-range row.
            ExcelUtil.SetCell(sheet, row, bodyRightNoBorderStyle, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " 製表", 8, false,0,0,0,0,null,20);

            ////row 1_Header
            index++;
            // This header style is separate from the title style: grey text on white with thin
            // borders, to match the body cells below.
            var headerStyle2 = ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, headerFontColor, 12, headerBackgroundColor, true, headerBorder, headerBorder, headerBorder, headerBorder,VerticalAlignment.Center);
            sheet.CreateRow(index);
            row = sheet.GetRow(index);

            for (int i = 0; i < cols.Count; i++)
            {
                // Header cells are written in cols order, and the body writes values in the same
                // nine positions.
                ExcelUtil.SetCell(sheet, row, headerStyle2, cols[i].Name, i, false,0,0,0,0,null,16);
            }
            ////row 2_Body
            if (ltRes != null && ltRes.Count > 0)
            {
                var bodyCellStyle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Left, fontSize: 12, borderTop: headerBorder, borderBottom: headerBorder, borderLeft: headerBorder, borderRight: headerBorder);
                var bodyCenterCellStyle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Center, fontSize: 12, borderTop: headerBorder, borderBottom: headerBorder, borderLeft: headerBorder, borderRight: headerBorder);
                var bodyRightCellStyle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, fontSize: 12, borderTop: headerBorder, borderBottom: headerBorder, borderLeft: headerBorder, borderRight: headerBorder);
                // The data format and numeric styles are created only when there are rows to
                // write.
                var dataFormat = xssfworkbook.CreateDataFormat();
                var numericStyle = ExcelUtil.BodyNumericCellStyle(dataFormat, "#,##0", sheet, borderTop: headerBorder, borderBottom: headerBorder, borderLeft: headerBorder, borderRight: headerBorder);
                // Prices and subtotals use a dollar-sign grouped format, while quantity uses the
                // plain grouped format from the line above.
                var priceStyle = ExcelUtil.BodyNumericCellStyle(dataFormat, "$#,##0", sheet, borderTop: headerBorder, borderBottom: headerBorder, borderLeft: headerBorder, borderRight: headerBorder);

                // Running totals are plain ints, summed over every written row and used only for
                // the totals row.
                int qtyTotal = 0, subTotal = 0;

                foreach (var data in ltRes)
                {
                    index++;
                    sheet.CreateRow(index);
                    row = sheet.GetRow(index);

                    int i = 0;

                    // The first column, headed as the item column, holds ProductCode.
                    ExcelUtil.SetCell(sheet, row, bodyCellStyle, data.ProductCode, i, false);//辨識碼
                    i++;
                    ExcelUtil.SetCell(sheet, row, bodyCellStyle, data.SeatWidthAttrName, i, false);//座寬
                    i++;
                    ExcelUtil.SetCell(sheet, row, bodyCellStyle, data.DeliveryReceiver, i, false);//收件人
                    i++;
                    // Shipping dates are formatted with dashes, and a missing date gives an empty
                    // cell.
                    var shippingDateString = !data.ShippingDate.HasValue ? "" : data.ShippingDate.Value.ToString("yyyy-MM-dd");
                    ExcelUtil.SetCell(sheet, row, bodyCenterCellStyle, shippingDateString, i, false);//出貨日
                    i++;
                    ExcelUtil.SetCell(sheet, row, priceStyle, data.UnitPrice, i, false, 0, 0, 0, 0, CellType.Numeric);//售價
                    i++;
                    ExcelUtil.SetCell(sheet, row, numericStyle, data.Qty, i, false, 0, 0, 0, 0, CellType.Numeric);//數量
                    // Only Qty and Subtotal are summed. UnitPrice has no total.
                    qtyTotal += data.Qty;
                    i++;
                    ExcelUtil.SetCell(sheet, row, priceStyle, data.Subtotal, i, false, 0, 0, 0, 0, CellType.Numeric);//小計
                    subTotal += data.Subtotal;

                    i++;
                    ExcelUtil.SetCell(sheet, row, bodyCellStyle, data.PackingNum, i, false);//出貨單號
                    i++;
                    ExcelUtil.SetCell(sheet, row, bodyCellStyle, data.Memo, i, false);//備註

                }

                //last row
                index++;
                sheet.CreateRow(index);
                row = sheet.GetRow(index);

                var bodyRightStyle = ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, fontSize: 12, isBold: true);
                var bodyRightNumStyle = ExcelUtil.BodyNumericCellStyle(dataFormat, "#,##0", sheet, isBold: true);
                var bodyRightPriceStyle = ExcelUtil.BodyNumericCellStyle(dataFormat, "$#,##0", sheet, isBold: true);
                // The label is merged over columns 0 to 4. The quantity total goes in column 5 and
                // the subtotal total in column 6, which line up with the quantity and subtotal
                // headers.
                ExcelUtil.SetCell(sheet, row, bodyRightStyle, "合計", 0, true, index, index, 0, 4, rowHeight: 25);
                ExcelUtil.SetCell(sheet, row, bodyRightNumStyle, qtyTotal, 5, false, 0, 0, 0, 0, CellType.Numeric, 25);
                ExcelUtil.SetCell(sheet, row, bodyRightPriceStyle, subTotal, 6, false, 0, 0, 0, 0, CellType.Numeric, 25);
            }

        }
    }
}
