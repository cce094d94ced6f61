/*
 * Builds the monthly reconciliation output for outsourced freight, cleaning and repair charges.
 * Both endpoints first resolve a MarketId of -1 to the signed-in admin's market.
 * GetRepairBillInvoice returns the service's invoice object directly. ExportBill fetches each bill
 * list once, writes three detail sheets and then three invoice sheets into one NPOI XSSF workbook,
 * and returns it as an .xlsx download. The two detail writers shown share a layout built on one
 * row counter: a fixed header, a merged title row, a market header, a column-title row, one row
 * per item, then a total row and a timestamp row.
 */
using static ZendeVio.Admin.Models.Export;
using static ZendeVio.Admin.Models.Oem.Report.OemBill;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using NPOI.HSSF.UserModel;
using System.Text;
using System.Web;
using static ZendeVio.Admin.Models.Member;
using static ZendeVio.Admin.Models.Oem;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using CellType = NPOI.SS.UserModel.CellType;
using ZendeVio.Admin.Filters;
using Market = ZendeVio.Core.Entities.Market;

namespace ZendeVio.Admin.WebApi
{
	public partial class OemController : BaseApiController
	{
		/// <summary>
		/// Returns the repair invoice data as an object rather than a file, using the same repair
		/// list and market that ExportBill passes to SetRepairInvoiceSheet.
		/// </summary>
		[AdminAuthorizeFilter(Auth.Code.代工_對帳報表)]
		[HttpPost]
		public async Task<object> GetRepairBillInvoice([FromBody] Query postBody)
		{
			Velvevio.Debug.AppendLog(
				"=================================== 代工_對帳報表 (請款發票-維修) OemController.GetRepairBillInvoice ====================================");

			// A MarketId of -1 is replaced on postBody itself, so the list query and the market
			// lookup below both use the resolved id.
			if (postBody.MarketId == -1)
				postBody.MarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);

			var entities = await _oemService.GetRepairBillList(postBody);

			var market = await _storeService.GetOneMarket(postBody.MarketId);

			return _oemService.GetRepairBillInvoiceObj(entities, market);
		}

		/// <summary>
		/// The order of the CreateSheet calls made by the Set*Sheet helpers decides the tab order:
		/// freight, cleaning and repair detail first, then the three invoice sheets.
		/// </summary>
		[AdminAuthorizeFilter(Auth.Code.代工_對帳報表)]
		[HttpPost]
		public async Task<object> ExportBill([FromBody] Query postBody)
		{
			Velvevio.Debug.AppendLog(
				"=================================== 代工_對帳報表 (匯出報表) OemController.ExportBill ====================================");

			if (postBody.MarketId == -1)
				postBody.MarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);

			XSSFWorkbook xssfworkbook = new XSSFWorkbook();
			var market = await _storeService.GetOneMarket(postBody.MarketId);

			// Each list is fetched once and reused by its detail sheet and its invoice sheet, so
			// both sheets show the same rows.
			var ltShipments = await _oemService.GetShipmentBillList(postBody);
			await SetShipmentSheet(xssfworkbook, postBody, ltShipments, market);

			var ltCleans = await _oemService.GetCleanBillList(postBody);
			await SetCleanSheet(xssfworkbook, postBody, ltCleans, market);

			var ltRepairs = await _oemService.GetRepairBillList(postBody);
			await SetRepairSheet(xssfworkbook, postBody, ltRepairs, market);

			await SetShipmentInvoiceSheet(xssfworkbook, postBody, ltShipments, market);
			await SetCleanInvoiceSheet(xssfworkbook, postBody, ltCleans, market);
			await SetRepairInvoiceSheet(xssfworkbook, postBody, ltRepairs, market);
            
            // ToArray copies the whole buffer whatever the stream position is after Write, so no
            // rewind is needed.
            var stream = new MemoryStream();
			xssfworkbook.Write(stream);
			// The Chinese base name is URL-encoded as UTF-8 for the download header, and a
			// timestamp such as 20240305143000 is appended.
			var fileName = HttpUtility.UrlEncode("代工對帳單", Encoding.UTF8) + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xlsx";

			return File(stream.ToArray(), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
		}

		#region SetShipmentSheet
		/// <summary>
		/// 運費
		/// </summary>
		/// <param name="xssfworkbook"></param>
		/// <param name="postBody"></param>
		/// <param name="ltRes"></param>
		/// <remarks>
		/// 類型、預計出貨/回收日、收送日、姓名、運費區別、產編、數量、金額、小計金額、出貨單/回收單編號、備註
		/// </remarks>
        private async Task SetShipmentSheet(XSSFWorkbook xssfworkbook, Query postBody, List<ResultItem> ltRes, Market market)
		{
			Velvevio.Debug.AppendLog("==== SetShipmentSheet ====");

			// The year is converted to the Minguo calendar by subtracting 1911, so a StartDate in
			// March 2024 gives the sheet name "113.03運費".
			var sheetName = (postBody.StartDate.Year - 1911) + "." + postBody.StartDate.Month.ToString("00") + "運費";
            
            ISheet sheet = xssfworkbook.CreateSheet(sheetName); 

			var cols = new List<ItemsTitle>
			{
				new() {Name = "類型", Width = 15 },
				new() {Name = "預計出貨/回收日", Width = 20 },
				new() {Name = "收送日", Width = 15 },
				new() {Name = "姓名", Width = 20 },
				new() {Name = "運費區別", Width = 20 },
				new() {Name = "產編", Width = 20 },
				new() {Name = "數量", Width = 10},
				new() {Name = "金額", Width = 10},
				new() {Name = "小計金額", Width = 10},
				new() {Name = "出貨單/回收單編號", Width = 30 },
				new() {Name = "備註", Width = 50 }
            };

			// NPOI column widths are in 1/256ths of a character, so Width 15 becomes 3840, about
			// 15 characters.
			for (int i = 0; i < cols.Count; i++)
			{
				sheet.SetColumnWidth(i, 256 * cols[i].Width);
			}

            int row_index = 0;

			// SetFixHeader writes the fixed top block and returns a row index; the title goes on
			// the row after that index.
			var fix_header_row = row_index; 
			fix_header_row = await _reportHelperService.SetFixHeader(sheet, fix_header_row);
			row_index = fix_header_row;

			row_index++;
            
            XSSFCellStyle stTitle = Velvevio.ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, IndexedColors.White.Index, 14, -1, true);
            sheet.CreateRow(row_index);
            IRow rowTitle = sheet.GetRow(row_index);
            // The title cell is merged across every column, 0 to 10 for the eleven freight
            // columns.
            Velvevio.ExcelUtil.SetCell(sheet, rowTitle, stTitle, postBody.StartDate.Month.ToString() + "月份運費對帳單", 0, true, row_index, row_index, 0, cols.Count - 1, rowHeight: 20);

            // 指標頭
            _reportHelperService.SetMarketHeader(sheet, ref row_index, stTitle, market, null, firstCol: 0, lastCol: cols.Count - 1);

            short back = IndexedColors.White.Index;
            short forecolor = IndexedColors.Grey50Percent.Index;
            BorderStyle border = BorderStyle.Thin;
            // stTitle is reused with a new style for the column-title row: grey 12-point text on
            // white with thin borders on all sides.
            stTitle = Velvevio.ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, forecolor, 12, back, true, border, border, border, border);

            row_index++;
            sheet.CreateRow(row_index);
            rowTitle = sheet.GetRow(row_index);
            for (int i = 0; i < cols.Count; i++)
            {
                Velvevio.ExcelUtil.SetCell(sheet, rowTitle, stTitle, cols[i].Name, i, false, rowHeight: 16);
            }

			IDataFormat formate = xssfworkbook.CreateDataFormat();
            
            // With a null or empty list the sheet ends at the column titles, and no total or
            // timestamp row is written.
            if (ltRes != null && ltRes.Count > 0)
            {
                XSSFCellStyle stBody_l = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Left, 0, 12, -1, false, border, border, border, border);
                XSSFCellStyle stBody_c = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Center, 0, 12, -1, false, border, border, border, border);
                XSSFCellStyle stBody_r = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 12, -1, false, border, border, border, border);
                // "#,##0" shows amounts with thousands separators and no decimals, so 12345.6
                // displays as 12,346.
                XSSFCellStyle stBody_n = Velvevio.ExcelUtil.BodyNumericCellStyle(formate, "#,##0", sheet, false, border, border, border, border);

                decimal sum = 0;
                foreach (var x in ltRes)
                {
                    row_index++;
                    sheet.CreateRow(row_index);
                    IRow row = sheet.GetRow(row_index);

                    // Despite its name, this value is passed as the row height: 16 per stock, so
                    // three stocks give 48 to fit one property number per line.
                    var fontSize = 16;
                    if (x.Stocks != null && x.Stocks.Count > 0)
                    {
                        fontSize = 16 * x.Stocks.Count;
                    }

                    var propertyNo = "";
                    var cols_index = 0;
					// Cancelled items stay in the list and in the total, and are marked by "(取消)"
					// after the charge type.
					Velvevio.ExcelUtil.SetCell(sheet, row, stBody_l, x.ChargeTypeString + (x.IsCancel ? "(取消)" : ""), cols_index, false, rowHeight: fontSize);
					cols_index++;
					Velvevio.ExcelUtil.SetCell(sheet, row, stBody_l, x.ScheduleDate.ToString("yyyy-MM-dd"), cols_index, false, rowHeight: fontSize);
					cols_index++;
					Velvevio.ExcelUtil.SetCell(sheet, row, stBody_l, x.EventDate.ToString("yyyy-MM-dd"), cols_index, false, rowHeight: fontSize);
					cols_index++;
					Velvevio.ExcelUtil.SetCell(sheet, row, stBody_l, x.Receiver, cols_index, false, rowHeight: fontSize);
					cols_index++;
					Velvevio.ExcelUtil.SetCell(sheet, row, stBody_l, x.FreightAreaName, cols_index, false, rowHeight: fontSize);
                    cols_index++;
                    // Property numbers are numbered and joined with "\r" between entries but not
                    // after the last, so two stocks A1 and B2 give "(1) A1\r(2) B2".
                    if (x.Stocks != null && x.Stocks.Count > 0)
                    {
                        var j = 0;
                        foreach (var y in x.Stocks)
                        {
                            j++;

							propertyNo += "(" + j.ToString() + ") " + y.PropertyNo;

                            if (j < x.Stocks.Count)
                            {
                                propertyNo += "\r";
                            }
                        }
                    }
                    Velvevio.ExcelUtil.SetCell(sheet, row, stBody_c, propertyNo, cols_index, false, rowHeight: fontSize);
                    cols_index++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, stBody_n, x.Qty, cols_index, false, 0, 0, 0, 0, CellType.Numeric, fontSize);
                    cols_index++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, stBody_n, x.Charge, cols_index, false, 0, 0, 0, 0, CellType.Numeric, fontSize);
                    cols_index++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, stBody_n, x.SubTotal, cols_index, false, 0, 0, 0, 0, CellType.Numeric, fontSize);
                    // The total adds up SubTotal as supplied and does not recompute it from Qty
                    // times Charge.
                    sum += x.SubTotal;
                    cols_index++;
					Velvevio.ExcelUtil.SetCell(sheet, row, stBody_l, x.ChargeTypeNum, cols_index, false, rowHeight: fontSize);
                    cols_index++;
                    Velvevio.ExcelUtil.SetCell(sheet, row, stBody_l, x.Memo, cols_index, false, rowHeight: fontSize);

                    Velvevio.ExcelUtil.AdjustRowHeight(sheet, row, 20);
                }

                row_index++;
                sheet.CreateRow(row_index);
                rowTitle = sheet.GetRow(row_index);
                XSSFCellStyle stBottom_s = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 12, -1, true);
                XSSFCellStyle stBottom_l = Velvevio.ExcelUtil.BodyNumericCellStyle(formate, "$#,##0", sheet, true);
                // The label is merged over columns 0 to cols.Count-4 (0 to 7), so the sum lands in
                // column 8, which is the 小計金額 column.
                Velvevio.ExcelUtil.SetCell(sheet, rowTitle, stBottom_s, "合計總額", 0, true, row_index, row_index, 0, cols.Count - 4, rowHeight: 25);
                Velvevio.ExcelUtil.SetCell(sheet, rowTitle, stBottom_l, sum, cols.Count - 3, false, 0, 0, 0, 0, CellType.Numeric, 25);
                // Column 9 gets an empty styled cell, and column 10 is left without a cell on the
                // total row.
                Velvevio.ExcelUtil.SetCell(sheet, rowTitle, stBottom_s, "", cols.Count - 2, false, rowHeight: 25);

				row_index++; 
                sheet.CreateRow(row_index);
                rowTitle = sheet.GetRow(row_index);
                XSSFCellStyle stBottom_fn = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 10);
                // The generation time uses the server's local clock and is merged across the full
                // width.
                Velvevio.ExcelUtil.SetCell(sheet, rowTitle, stBottom_fn, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " 製表", 0, true, row_index, row_index, 0, cols.Count - 1, rowHeight: 20);                
            }
		}
		#endregion

		#region SetCleanSheet
		/// <summary>
		/// 清潔費
		/// </summary>
		/// <param name="xssfworkbook"></param>
		/// <param name="postBody"></param>
		/// <param name="ltRes"></param>
		/// <remarks> 
		/// 清潔日、JDE料號、型號、品名、產編、數量、金額、小計金額、備註
		/// </remarks>
        private async Task SetCleanSheet(XSSFWorkbook xssfworkbook, Query postBody, List<ResultItem> ltRes, Market market)
		{
			// Uses the same layout as the freight sheet but with nine columns, a fixed row height
			// of 16, and no multi-line property numbers.
			Velvevio.Debug.AppendLog("==== SetCleanSheet ====");

			// The sheet name uses the same Minguo year conversion, for example "113.03清潔費" for
			// March 2024.
			var sheetName = (postBody.StartDate.Year - 1911) + "." + postBody.StartDate.Month.ToString("00") + "清潔費";
            
            ISheet sheet = xssfworkbook.CreateSheet(sheetName);

			var cols = new List<ItemsTitle>
			{
				new() {Name = "清潔日", Width = 15 },
				new() {Name = "JDE料號", Width = 15 },
				new() {Name = "型號", Width = 20 },
				new() {Name = "品名", Width = 20 },
				new() {Name = "產編", Width = 20 },
				new() {Name = "數量", Width = 10},
				new() {Name = "金額", Width = 10},
				new() {Name = "小計金額", Width = 10},
				new() {Name = "備註", Width = 50 }
            };

			for (int i = 0; i < cols.Count; i++)
			{
				sheet.SetColumnWidth(i, 256 * cols[i].Width);
			}

            int row_index = 0;

			var fix_header_row = row_index; 
			// The title is placed one row below the index returned by SetFixHeader, as on the
			// freight sheet.
			fix_header_row = await _reportHelperService.SetFixHeader(sheet, fix_header_row);
			row_index = fix_header_row;

			row_index++;
            
            XSSFCellStyle stTitle = Velvevio.ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, IndexedColors.White.Index, 14, -1, true);
            sheet.CreateRow(row_index);
            IRow rowTitle = sheet.GetRow(row_index);
            // The title is merged across columns 0 to 8 for the nine cleaning columns.
            Velvevio.ExcelUtil.SetCell(sheet, rowTitle, stTitle, postBody.StartDate.Month.ToString() + "月份清潔費對帳單", 0, true, row_index, row_index, 0, cols.Count - 1, rowHeight: 20);

			// 指標頭
			_reportHelperService.SetMarketHeader(sheet, ref row_index, stTitle, market, null, firstCol: 0, lastCol: cols.Count - 1);

			short back = IndexedColors.White.Index;
            short forecolor = IndexedColors.Grey50Percent.Index;
            BorderStyle border = BorderStyle.Thin;
            stTitle = Velvevio.ExcelUtil.HeaderCellStyle(sheet, HorizontalAlignment.Center, forecolor, 12, back, true, border, border, border, border);
			
			row_index++;
            sheet.CreateRow(row_index);
            rowTitle = sheet.GetRow(row_index);
            for (int i = 0; i < cols.Count; i++)
            {
                Velvevio.ExcelUtil.SetCell(sheet, rowTitle, stTitle, cols[i].Name, i, false, rowHeight: 16);
            }

			IDataFormat formate = xssfworkbook.CreateDataFormat();

            // As on the freight sheet, an empty or null list leaves only the headers, with no
            // total or timestamp rows.
            if (ltRes != null && ltRes.Count > 0)
            {
                XSSFCellStyle stBody_l = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Left, 0, 12, -1, false, border, border, border, border);
                XSSFCellStyle stBody_c = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Center, 0, 12, -1, false, border, border, border, border);
                XSSFCellStyle stBody_r = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 12, -1, false, border, border, border, border);
                XSSFCellStyle stBody_n = Velvevio.ExcelUtil.BodyNumericCellStyle(formate, "#,##0", sheet, false, border, border, border, border);

                decimal sum = 0;
                // ToList iterates over a copy of ltRes, so the loop is unaffected by changes to
                // the original list.
                foreach (var x in ltRes.ToList())
                {
					row_index++;
					sheet.CreateRow(row_index);
					IRow row = sheet.GetRow(row_index);

					var cols_index = 0;
					// The cells follow the cols order by advancing cols_index; inserting a column
					// means adding both a title here and a SetCell at the matching point.
					Velvevio.ExcelUtil.SetCell(sheet, row, stBody_l, x.EventDate.ToString("yyyy-MM-dd"), cols_index, false, rowHeight: 16);
					cols_index++;
					Velvevio.ExcelUtil.SetCell(sheet, row, stBody_l, x.ModelNo, cols_index, false, rowHeight: 16);
					cols_index++;
					Velvevio.ExcelUtil.SetCell(sheet, row, stBody_l, x.ProductCode, cols_index, false, rowHeight: 16);
					cols_index++;
					Velvevio.ExcelUtil.SetCell(sheet, row, stBody_l, x.ProductName, cols_index, false, rowHeight: 16);
					cols_index++;
					Velvevio.ExcelUtil.SetCell(sheet, row, stBody_l, x.PropertyNo, cols_index, false, rowHeight: 16);
					cols_index++;
					Velvevio.ExcelUtil.SetCell(sheet, row, stBody_n, x.Qty, cols_index, false, 0, 0, 0, 0, CellType.Numeric, 16);
					cols_index++;
					Velvevio.ExcelUtil.SetCell(sheet, row, stBody_n, x.Charge, cols_index, false, 0, 0, 0, 0, CellType.Numeric, 16);
					cols_index++;
					Velvevio.ExcelUtil.SetCell(sheet, row, stBody_n, x.SubTotal, cols_index, false, 0, 0, 0, 0, CellType.Numeric, 16);
					// The sheet total is the running sum of SubTotal values, written in the total
					// row below.
					sum += x.SubTotal;
					cols_index++;
					Velvevio.ExcelUtil.SetCell(sheet, row, stBody_l, x.Memo, cols_index, false, rowHeight: 16);
				}

                row_index++;
                sheet.CreateRow(row_index);
                rowTitle = sheet.GetRow(row_index);
                XSSFCellStyle stBottom_s = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 12, -1, true);
                XSSFCellStyle stBottom_l = Velvevio.ExcelUtil.BodyNumericCellStyle(formate, "$#,##0", sheet, true);
                // The label spans columns 0 to cols.Count-3 (0 to 6), placing the sum in column 7,
                // 小計金額, and leaving 備註 empty.
                Velvevio.ExcelUtil.SetCell(sheet, rowTitle, stBottom_s, "合計總額", 0, true, row_index, row_index, 0, cols.Count - 3, rowHeight: 25);
                Velvevio.ExcelUtil.SetCell(sheet, rowTitle, stBottom_l, sum, cols.Count - 2, false, 0, 0, 0, 0, CellType.Numeric, 25);

				row_index++; 
                sheet.CreateRow(row_index);
                rowTitle = sheet.GetRow(row_index);
                XSSFCellStyle stBottom_fn = Velvevio.ExcelUtil.BodyCellStyle(sheet, HorizontalAlignment.Right, 0, 10);
                // The footer records when the workbook was generated, not the billing period, and
                // spans all nine columns.
                Velvevio.ExcelUtil.SetCell(sheet, rowTitle, stBottom_fn, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " 製表", 0, true, row_index, row_index, 0, cols.Count - 1, rowHeight: 20);                
            }
        }
		#endregion
	}
}
