/*
 * Builds the invoice and transfer worksheets of a store report inside an XSSFWorkbook that the
 * caller supplies. Each of the three invoice methods gets a summary object from its
 * Get...InvoiceObj helper and copies its header fields and line items into an InvoiceSheet model.
 * It then names the sheet after a report month chosen from the query and hands the workbook, model
 * and name to _reportHelperService.SetInvoiceSheet, which writes the sheet. SetTransferSheet
 * writes its own sheet cell by cell, moving one rowId cursor down through the fixed header, title,
 * market header, column headings, one row per TransferItem and a total row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZendeVio.Core.Models;
using static ZendeVio.Admin.Models.Export;
using static ZendeVio.Admin.Models.Report.Store;
using static ZendeVio.Admin.Models.Report.Store.Result;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Velvevio;
using ZendeVio.Admin.Interfaces;
using ZendeVio.Core.Entities;
using Market = ZendeVio.Core.Entities.Market;
using Store = ZendeVio.Core.Entities.Store;

namespace ZendeVio.Admin.Services
{
    public partial class StoreReportService: IStoreReportService
    {
        /// <summary>
        /// Turns freightage items into an invoice sheet for one market and store. The helper call
        /// at the end is awaited, so the sheet exists in the workbook when the returned task
        /// completes.
        /// </summary>
        private async Task SetFreightageInvoiceSheet(XSSFWorkbook xssfworkbook, Query postBody, List<FreightageItem> ltFreightageItems, Market market, Store store)
        {
            Debug.AppendLog($"==== SetFreightageInvoiceSheet ====", true);

            // The summary already holds the totals. The projection below copies each line field by
            // field into the sheet's ListItem, with ProductName going to Item, and does not
            // recompute any total.
            var data = GetFreightageInvoiceObj(ltFreightageItems, market, store);
            var invoiceSheet = new InvoiceSheet()
            {
                ApplyDate = data.ApplyDate,
                Buyer = data.Buyer,
                List = data.List.Select(o => new ListItem()
                {
                    ModelNo = o.ModelNo,
                    Item = o.ProductName,
                    Qty = o.Qty,
                    UnitPrice = o.UnitPrice,
                    Subtotal = o.Subtotal
                }).ToList(),
                Subtotal = data.Subtotal,
                TotalTax = data.TotalTax,
                TotalAmt = data.TotalAmt
            };
            // Picks the report month from the query. Each later check overwrites the earlier one,
            // so VerifiedMon wins over EndDateFrom, which wins over StartDateFrom. A value counts
            // only when it is set and later than DateTime.MinValue. If none qualifies, the date
            // stays DateTime.MinValue, year 1.
            DateTime reportDate = DateTime.MinValue;

            if (postBody.StartDateFrom != null && postBody.StartDateFrom > DateTime.MinValue)
                reportDate = postBody.StartDateFrom.Value;

            if (postBody.EndDateFrom != null && postBody.EndDateFrom > DateTime.MinValue)
                reportDate = postBody.EndDateFrom.Value;

            if (postBody.VerifiedMon != null && postBody.VerifiedMon > DateTime.MinValue)
                reportDate = postBody.VerifiedMon.Value;

            var applyDate = reportDate.AddMonths(1).ToString("yyyyMM");
            // The sheet name is the year less 1911, a dot, the two-digit month and a fixed suffix.
            // For example, 2024-03-15 gives "113.03運費銷貨單". The default year 1 gives "-1910.01"
            // followed by the suffix.
            var filename = (reportDate.Year - 1911).ToString() + "." + reportDate.Month.ToString("00") + "運費銷貨單";

            // The workbook is filled in place. Nothing is returned apart from the task.
            await _reportHelperService.SetInvoiceSheet(xssfworkbook, invoiceSheet, filename);
        }

        /// <summary>
        /// Same steps as the freightage sheet, but it reads repair records through
        /// GetRepairingInvoiceObj and uses a repair-fee sheet name.
        /// </summary>
        private async Task SetRepairingInvoiceSheet(XSSFWorkbook xssfworkbook, Query postBody, List<VStoreRepairingReport> ltAllRepairs, Market market, Store store)
        {
            Debug.AppendLog($"==== SetFreightageInvoiceSheet ====", true);

            var data = GetRepairingInvoiceObj(ltAllRepairs, market, store);
            var invoiceSheet = new InvoiceSheet()
            {
                ApplyDate = data.ApplyDate,
                Buyer = data.Buyer,
                List = data.List.Select(o => new ListItem()
                {
                    ModelNo = o.ModelNo,
                    Item = o.ProductName,
                    Qty = o.Qty,
                    UnitPrice = o.UnitPrice,
                    Subtotal = o.Subtotal
                }).ToList(),
                Subtotal = data.Subtotal,
                TotalTax = data.TotalTax,
                TotalAmt = data.TotalAmt
            };
            DateTime reportDate = DateTime.MinValue;

            if (postBody.StartDateFrom != null && postBody.StartDateFrom > DateTime.MinValue)
                reportDate = postBody.StartDateFrom.Value;

            if (postBody.EndDateFrom != null && postBody.EndDateFrom > DateTime.MinValue)
                reportDate = postBody.EndDateFrom.Value;

            if (postBody.VerifiedMon != null && postBody.VerifiedMon > DateTime.MinValue)
                reportDate = postBody.VerifiedMon.Value;

            var applyDate = reportDate.AddMonths(1).ToString("yyyyMM");
            // Only the suffix differs from the freightage name. For example, March 2024 gives
            // "113.03維修費銷貨單".
            var filename = (reportDate.Year - 1911).ToString() + "." + reportDate.Month.ToString("00") + "維修費銷貨單";

            await _reportHelperService.SetInvoiceSheet(xssfworkbook, invoiceSheet, filename);
        }
        
        /// <summary>
        /// Same steps again for consumable fee items, summarised by GetConsumableFeeInvoiceObj.
        /// </summary>
        private async Task SetConsumableFeeInvoiceSheet(XSSFWorkbook xssfworkbook, Query postBody, List<ConsumableFeeItem> ltAllConsumableFees, Market market, Store store)
        {
            Debug.AppendLog($"==== SetFreightageInvoiceSheet ====", true);

            var data = GetConsumableFeeInvoiceObj(ltAllConsumableFees, market, store);
            var invoiceSheet = new InvoiceSheet()
            {
                ApplyDate = data.ApplyDate,
                Buyer = data.Buyer,
                List = data.List.Select(o => new ListItem()
                {
                    ModelNo = o.ModelNo,
                    Item = o.ProductName,
                    Qty = o.Qty,
                    UnitPrice = o.UnitPrice,
                    Subtotal = o.Subtotal
                }).ToList(),
                Subtotal = data.Subtotal,
                TotalTax = data.TotalTax,
                TotalAmt = data.TotalAmt
            };
            DateTime reportDate = DateTime.MinValue;

            if (postBody.StartDateFrom != null && postBody.StartDateFrom > DateTime.MinValue)
                reportDate = postBody.StartDateFrom.Value;

            if (postBody.EndDateFrom != null && postBody.EndDateFrom > DateTime.MinValue)
                reportDate = postBody.EndDateFrom.Value;

            if (postBody.VerifiedMon != null && postBody.VerifiedMon > DateTime.MinValue)
                reportDate = postBody.VerifiedMon.Value;

            var applyDate = reportDate.AddMonths(1).ToString("yyyyMM");
            // For example, March 2024 gives "113.03耗材費銷貨單".
            var filename = (reportDate.Year - 1911).ToString() + "." + reportDate.Month.ToString("00") + "耗材費銷貨單";

            await _reportHelperService.SetInvoiceSheet(xssfworkbook, invoiceSheet, filename);
        }

        /// <summary>
        /// Writes the transfer request sheet. The sheet name comes from the report month, chosen in
        /// the same order as in the invoice methods. The layout is 16 columns, and the sum of
        /// TotalCost goes under column 13.
        /// </summary>
        private async Task SetTransferSheet(XSSFWorkbook xssfworkbook, Query postBody, List<TransferItem> ltRes, Market market, Store store)
		{
			Debug.AppendLog($"==== SetTransferSheet ====", true);

			// 工作表名稱
			DateTime reportDate = DateTime.MinValue;

			if (postBody.StartDateFrom != null && postBody.StartDateFrom > DateTime.MinValue)
				reportDate = postBody.StartDateFrom.Value;

			if (postBody.EndDateFrom != null && postBody.EndDateFrom > DateTime.MinValue)
				reportDate = postBody.EndDateFrom.Value;

			if (postBody.VerifiedMon != null && postBody.VerifiedMon > DateTime.MinValue)
				reportDate = postBody.VerifiedMon.Value;

			var applyDate = reportDate.AddMonths(1).ToString("yyyyMM");
			// For example, a VerifiedMon in March 2024 gives the sheet name "113.03轉介".
			var sheetName = (reportDate.Year - 1911).ToString() + "." + reportDate.Month.ToString("00") + "轉介";

			var sheet = xssfworkbook.CreateSheet(sheetName);

			// 表格欄位	
			var cols = new List<ItemsTitle>()
			{
				new ItemsTitle() { Name = "項目", Width = 35 },
				new ItemsTitle() { Name = "座寬", Width = 10 },
				new ItemsTitle() { Name = "類型", Width = 8 },
				new ItemsTitle() { Name = "承租人", Width = 20 },
				new ItemsTitle() { Name = "使用人", Width = 20 },
				new ItemsTitle() { Name = "門市", Width = 20 },
				new ItemsTitle() { Name = "起租日期", Width = 15 },
				new ItemsTitle() { Name = "計租(起)", Width = 15 },
				new ItemsTitle() { Name = "計租(尾)", Width = 15 },
				new ItemsTitle() { Name = "租賃狀態", Width = 15 },
				new ItemsTitle() { Name = "數量", Width = 10 },
				new ItemsTitle() { Name = "租借期數", Width = 10 },
				new ItemsTitle() { Name = "營業額", Width = 10 },
				new ItemsTitle() { Name = "對帳金額", Width = 10 },
				new ItemsTitle() { Name = "訂單編號", Width = 25 },
				new ItemsTitle() { Name = "備註", Width = 30 }
			}; 

			for (int i = 0; i < cols.Count; i++)
			{
				// NPOI measures column width in 1/256ths of a character, so a Width of 35 becomes
				// 8960 units.
				sheet.SetColumnWidth(i, 256 * cols[i].Width);
            }

			int rowId = 0;

			// 封頭
			var nextRowId = await _reportHelperService.SetFixHeader(sheet, rowId);
			// SetFixHeader returns a row index. The cursor moves one past that index before the
			// title row is written.
			rowId = nextRowId;
			rowId++;

			// 標頭資訊
			var cs = Velvevio.ExcelUtil.HeaderCellStyle(sheet, NPOI.SS.UserModel.HorizontalAlignment.Center, IndexedColors.White.Index, 14, -1, true);
			sheet.CreateRow(rowId);
			var headerRow1 = sheet.GetRow(rowId);
			// The title is merged across columns 0 through cols.Count - 3, which is 0 to 13, at
			// row height 20. For example, month 3 reads "3月份轉介請款單".
			ExcelUtil.SetCell(sheet, headerRow1, cs, reportDate.Month.ToString() + "月份轉介請款單", 0, true, rowId, rowId, 0, cols.Count -3, null, 20);

			// 營運商 & 服務據點
            _reportHelperService.SetMarketHeader(sheet, ref rowId, cs, market, store, 0, cols.Count - 3);
            rowId++;

			// 表格封頭
			var lineThin = NPOI.SS.UserModel.BorderStyle.Thin; 
            var itemColBgColor = NPOI.SS.UserModel.IndexedColors.White.Index;
			var itemColFcColor = NPOI.SS.UserModel.IndexedColors.Grey50Percent.Index;
            // Heading style: grey 50% font, size 12, bold flag set, on white, with a thin border
            // on all four sides.
            cs = Velvevio.ExcelUtil.HeaderCellStyle(sheet, NPOI.SS.UserModel.HorizontalAlignment.Center, itemColFcColor, 12, 
                itemColBgColor, true,
				lineThin, lineThin, lineThin, lineThin);

			sheet.CreateRow(rowId);
			var headerRow = sheet.GetRow(rowId);
			for (int i = 0; i < cols.Count; i++)
			{
				// One unmerged cell per column, taken in list order, so a heading's index in cols
				// is also its data column.
				Velvevio.ExcelUtil.SetCell(sheet, headerRow, cs, cols[i].Name, i, false, 0, 0, 0, 0, null, rowHeight: 16);
			}

			// With a null or empty list the sheet stops after the heading row. No body rows and no
			// total row are written.
			if (ltRes != null && ltRes.Count > 0)
			{
				// 內容
				var contentCs = Velvevio.ExcelUtil.BodyCellStyle(sheet, NPOI.SS.UserModel.HorizontalAlignment.Left, 0, 12, -1, false, lineThin, lineThin, lineThin, lineThin);
				var centerContentCs = Velvevio.ExcelUtil.BodyCellStyle(sheet, NPOI.SS.UserModel.HorizontalAlignment.Center, 0, 12, -1, false, lineThin, lineThin, lineThin, lineThin);
				var rightContentCs = Velvevio.ExcelUtil.BodyCellStyle(sheet, NPOI.SS.UserModel.HorizontalAlignment.Right, 0, 12, -1, false, lineThin, lineThin, lineThin, lineThin);

				var myFormat = xssfworkbook.CreateDataFormat();
				// "#,##0" shows quantities with thousands separators. The "$#,##0" style is used
				// for the revenue and cost columns and again in the total row.
				var numContentCs = Velvevio.ExcelUtil.BodyNumericCellStyle(myFormat, "#,##0", sheet, false, lineThin, lineThin, lineThin, lineThin);
				var moneyContentCs = Velvevio.ExcelUtil.BodyNumericCellStyle(myFormat, "$#,##0", sheet, false, lineThin, lineThin, lineThin, lineThin);
                    
				// 表格
				int totalCost = 0;
				foreach (TransferItem item in ltRes)
				{
					// The cursor is advanced before each row, so the first item lands directly
					// under the heading row.
					rowId++;
					sheet.CreateRow(rowId);
					var row = sheet.GetRow(rowId);

					int cellId = 0;
					Velvevio.ExcelUtil.SetCell(sheet, row, contentCs, item.ProductCode, 
						cellIndex: cellId, false, 0, 0, 0, 0, rowHeight: 16);

					cellId++;// 1
					Velvevio.ExcelUtil.SetCell(sheet, row, contentCs, item.SeatWidthAttrName,
						cellIndex: cellId, false, 0, 0, 0, 0, rowHeight: 16); // 座寬

					string buyType = "";
					// Buy types 100 and 150 leave the type cell blank. Every other type shows
					// BuyTypeString.
					if (item.EN_BuyType == 100 || item.EN_BuyType == 150)
						buyType = ""; 
					else
						buyType = item.BuyTypeString;

					cellId++;// 2
					Velvevio.ExcelUtil.SetCell(sheet, row, centerContentCs, buyType,
						cellIndex: cellId, false, 0, 0, 0, 0, rowHeight: 16); // 類型

					cellId++;
					Velvevio.ExcelUtil.SetCell(sheet, row, contentCs, item.TenantName,
						cellIndex: cellId, false, 0, 0, 0, 0, rowHeight: 16);

					cellId++;
					Velvevio.ExcelUtil.SetCell(sheet, row, contentCs, item.DeliveryReceiver,
						cellIndex: cellId, false, 0, 0, 0, 0, rowHeight: 16);

					cellId++;
					Velvevio.ExcelUtil.SetCell(sheet, row, contentCs, item.OwnerStoreName,
						cellIndex: cellId, false, 0, 0, 0, 0, rowHeight: 16);

					string firstDate = "*";

					// Buy type 200 keeps "*". Other types show FirstDate as yyyy-MM-dd, or an
					// empty cell when FirstDate is null.
					if (item.EN_BuyType != 200) 
						firstDate = item.FirstDate != null ? ((DateTime)item.FirstDate).ToString("yyyy-MM-dd") : "";

					cellId++;
					Velvevio.ExcelUtil.SetCell(sheet, row, centerContentCs, firstDate,
						cellIndex: cellId, false, 0, 0, 0, 0, rowHeight: 16);

					string firstDatePeriod = "*";
					string lastDatePeriod = "*";

					// Only buy types 100, 300 and 150 fill the billing start and end columns. All
					// other types show "*" in both.
					if (item.EN_BuyType == 100 || item.EN_BuyType == 300 || item.EN_BuyType == 150)
					{
						firstDatePeriod = ((DateTime)item.StartDate).ToString("yyyy-MM-dd");
						lastDatePeriod = ((DateTime)item.EndDate).ToString("yyyy-MM-dd");
					}

					cellId++;
					Velvevio.ExcelUtil.SetCell(sheet, row, centerContentCs, firstDatePeriod,
						cellIndex: cellId, false, 0, 0, 0, 0, rowHeight: 16);

					cellId++;
					Velvevio.ExcelUtil.SetCell(sheet, row, centerContentCs, lastDatePeriod,
						cellIndex: cellId, false, 0, 0, 0, 0, rowHeight: 16);

					cellId++;
					Velvevio.ExcelUtil.SetCell(sheet, row, centerContentCs, item.StatusString,
						cellIndex: cellId, false, 0, 0, 0, 0, rowHeight: 16);

					cellId++;
					Velvevio.ExcelUtil.SetCell(sheet, row, numContentCs, item.Qty, 
						cellIndex: cellId, false, 0, 0, 0, 0, CellType.Numeric, rowHeight: 16); // 數量

					string period = "";
					// Left empty when EN_PeriodType is 0 or less. Otherwise it is PeriodQty
					// formatted with N0, followed by the first character of PeriodTypeString. For
					// example, 1200 gives "1,200" plus that character under a comma-grouping
					// culture.
					if (item.EN_PeriodType > 0)
						period = item.PeriodQty.ToString("N0") + item.PeriodTypeString.Substring(0, 1);

					cellId++;
					Velvevio.ExcelUtil.SetCell(sheet, row, rightContentCs, period,
						cellIndex: cellId, false, 0, 0, 0, 0, rowHeight: 16); // 租借週期 

					cellId++;
					Velvevio.ExcelUtil.SetCell(sheet, row, moneyContentCs, item.TotalPrice,
						cellIndex: cellId, false, 0, 0, 0, 0, CellType.Numeric, rowHeight: 16);

					cellId++;
					Velvevio.ExcelUtil.SetCell(sheet, row, moneyContentCs, item.TotalCost,
						cellIndex: cellId, false, 0, 0, 0, 0, CellType.Numeric, rowHeight: 16); // 轉租支出

					// Only cost is summed. Revenue (TotalPrice) is written per row but not
					// totalled.
					totalCost += item.TotalCost;

					string orderNum = "";
					// The order number is shown only for buy type 100. All other types get an
					// empty cell.
					if (item.EN_BuyType == 100)
                        orderNum = item.OrderNum;

                    cellId++;
					Velvevio.ExcelUtil.SetCell(sheet, row, contentCs, orderNum,
						cellIndex: cellId, false, 0, 0, 0, 0, rowHeight: 16);

					cellId++;
					Velvevio.ExcelUtil.SetCell(sheet, row, contentCs, item.Memo,
						cellIndex: cellId, false, 0, 0, 0, 0, rowHeight: 16); // 備註
				}

                // The total row goes one row below the last item.
                rowId++;
                sheet.CreateRow(rowId);
                var lastRow = sheet.GetRow(rowId);

                var lastContentCs = Velvevio.ExcelUtil.BodyCellStyle(sheet, NPOI.SS.UserModel.HorizontalAlignment.Right,
                                            0, 12, -1, true);
                var lastMoneyContentCs = Velvevio.ExcelUtil.BodyNumericCellStyle(myFormat, "$#,##0", sheet, true);

                // The label is merged over columns 0 to 12, in bold right-aligned style at row
                // height 25, so that it ends beside the total.
                Velvevio.ExcelUtil.SetCell(sheet, lastRow, lastContentCs, "應收帳款總額", 0, true,
                    rowId, rowId, 0, 12, null, 25);

                // Column 13 is the 對帳金額 column, so the sum lines up under the per-row TotalCost
                // values.
                Velvevio.ExcelUtil.SetCell(sheet, lastRow, lastMoneyContentCs, totalCost, 13,
                    false, 0, 0, 0, 0, CellType.Numeric, 25);

                // Empty cells in columns 14 and 15 give the rest of the total row the same style
                // and height.
                Velvevio.ExcelUtil.SetCell(sheet, lastRow, lastContentCs, "",
                    14, false, 0, 0, 0, 0, null, 25);

                Velvevio.ExcelUtil.SetCell(sheet, lastRow, lastContentCs, "",
                    15, false, 0, 0, 0, 0, null, 25);
            }
        }
    }
}
