/*
 * Builds the in-rental report rows for a store. GetRentalItems keeps only view rows whose
 * EN_RentedFor is 100 and copies each into a ReportStoreBill. It then loads the undeleted order
 * mains and details for their group order numbers, plus the stock rows tied to those details.
 * Bills are grouped into Rentaltem rows, which are copied again and given property numbers, a
 * first rental date and a memo. Any exception is logged and rethrown unchanged.
 */
using ZendeVio.Admin.Models;
using static ZendeVio.Admin.Models.Report.Store.Result;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static ZendeVio.Core.Helpers.OrderHelper;

namespace ZendeVio.Admin.Services
{
	public partial class StoreReportService : Interfaces.IStoreReportService
	{
		enum enVerifiedType
		{
			/// <summary>
			/// 租金
			/// </summary>
			rental = 100,
			/// <summary>
			/// 運費
			/// </summary>
			freightage = 200,
			/// <summary>
			/// 耗材費
			/// </summary>
			consumableFee = 300
		}

		/// <summary>
		/// 租賃中報表
		/// <para>前台租戶訂單詳細查詢</para>
		/// </summary>
		/// <param name="ltAllRentals"></param>
		/// <param name="endDate"></param>
		public async Task<List<Rentaltem>> GetRentalItems(List<VStoreRentalReport> ltAllRentals, DateTime endDate)
		{
			Velvevio.Debug.AppendLog("---- GetRentalItems ----");

			List<Rentaltem> ls = new List<Rentaltem>();

			try
			{
				// The parameter is reassigned here, so the caller's own list is not filtered.
				ltAllRentals = ltAllRentals.Where(o => o.EN_RentedFor == 100).ToList();

				//整理租賃報表
				List<ReportStoreBill> ltallOrders = new List<ReportStoreBill>();

				foreach (var r in ltAllRentals)
				{
					var item = new ReportStoreBill();

					ZendeVio.Core.Helpers.ConvertHelper.Reflection(item, r);
					// Reflection skips ParentProductId (long in the view, long? here), so it is copied by hand.
					item.ParentProductId = r.ParentProductId;

					ltallOrders.Add(item);

					Velvevio.Debug.AppendLog($"{r.OrderNum}, {r.StartDate.ToString()}, {r.EndDate.ToString()}");
				}

				// AddMonths clamps the day to the target month's length, so a month-end endDate
				// still lands in the next calendar month and never two months ahead.
				var nextMonthEndDate = endDate.AddMonths(1);

				var nextEndMonth = nextMonthEndDate.ToString("yyyyMM");

				//取Group OrderNums
				List<string> ltOrderNums = ltallOrders.Select(o => o.GroupOrderNum).Distinct().ToList();

				//取ltOrderMainIds
				var ltOrderMainIdAll = await _orderMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltOrderNums.Contains(r.OrderNum)).Select(r => r.Id).ToListAsync();

				//取訂單明細
				var orderDetails = await _orderDetailRepo.ReadOnly().Where
				(r =>
				r.DeleteDatetime == null &&
				ltOrderMainIdAll.Contains(r.OrderId)
				).
				ToListAsync();


				// A detail whose OriginalId is not -1 is looked up by its original id, so stock
				// rows are matched against the detail it replaced.
				var orderDetailIds = orderDetails.Select(o => o.OriginalId == -1 ? o.Id : o.OriginalId).ToList();


				var allOrderDetails = await _orderDetailWithStockRepo.ReadOnly().Where(r => orderDetailIds.Contains(r.OrderDetailId)).ToListAsync();



				// One row per group order number, product, verified flag, verified month and buy
				// type. PeriodQty is summed over every bill in the group, EN_Status comes from the
				// bill with the highest DetailId, and most other fields come from the first bill.
				// The query is lazy, so it runs once for the log and again in the loop.
				var RentalItems = ltallOrders.GroupBy(o => new
				{
					o.GroupOrderNum,
					o.ProductId,
					o.EN_Verified,
					o.VerifiedMonth,
					o.EN_BuyType
				}).Select(g => new Rentaltem
				{
					OrderIds = g.Select(o => o.OrderId).Distinct().ToList(),
					OrderNum = g.Key.GroupOrderNum,
					TenantName = g.First().TenantName,
					DeliveryReceiver = g.First().DeliveryReceiver,
					OwnerStoreId = g.First().OwnerStoreId,
					OwnerStoreName = g.First().OwnerStoreName,
					OrderDetailIds = g.Select(o => o.DetailId).ToList(),
					OriginalDetailId = g.Where(o => o.OriginalDetailId > 0).Select(o => o.OriginalDetailId).FirstOrDefault(),
					ParentProductId = g.First().ParentProductId, //原始租賃合約
					ProductId = g.Key.ProductId,
					EN_Recovery = g.First().EN_Recovery,
					ProductCode = g.First().ProductCode,
					SeatWidthAttrName = g.First().SeatWidthAttrName,
					StartDate = g.Min(o => o.StartDate), //租賃開始日
					EndDate = g.Max(o => o.EndDate), //租賃結束日
					EN_PeriodType = g.First().EN_PeriodType,
					PeriodQty = g.Sum(o => PeriodQty(o.EN_PeriodType, o.StartDate, o.EndDate)), //租賃期數
					UnitPrice = g.First().UnitPrice,
					Cost = g.First().Cost,
					Qty = g.First().Qty,
					EN_BuyType = g.Key.EN_BuyType,
					//租賃狀態
					EN_Status = g.OrderByDescending(o => o.DetailId).First().EN_Status,
					EN_Verified = g.Key.EN_Verified,
					VerifiedMonth = g.Key.VerifiedMonth,
				}
				);

				Velvevio.Debug.AppendLog(JsonHelper.ToJson(RentalItems));


				foreach (var item in RentalItems)
				{
					var newItem = new Rentaltem();
					// Property numbers come from the original detail when OriginalDetailId is
					// positive, otherwise from all details in the group.
					ZendeVio.Core.Helpers.ConvertHelper.Reflection(newItem, item);

					//序號
					if (item.OriginalDetailId > 0)
						newItem.StockPropertyNos = allOrderDetails.Where(o => o.OrderDetailId == item.OriginalDetailId).Select(o => o.PropertyNo).ToList();
					else
                        newItem.StockPropertyNos = allOrderDetails.Where(o => item.OrderDetailIds.Contains(o.OrderDetailId)).Select(o => o.PropertyNo).ToList();

					// FirstDate is the original detail's StartDate if it was loaded, otherwise the
					// group's earliest StartDate.
					var orderDetailFirst = orderDetails.FirstOrDefault(o => o.Id == item.OriginalDetailId);
					if (orderDetailFirst != null)
                        newItem.FirstDate =orderDetailFirst.StartDate;
					else
						newItem.FirstDate = newItem.StartDate; //初租日

					//備註
					if (newItem.EN_BuyType != 500 && newItem.EN_Verified == 0 && item.EN_Recovery == 1)
					{
						// Memos are only set for buy types other than 500 that are unverified,
						// have EN_Recovery 1, an end date and a status below 800.
						if ((newItem.EndDate != null) &&
							(newItem.EN_Status < 800))
						{
							// Year-month strings are compared, and an end in the next month takes
							// priority over the expired check against local DateTime.Now.
							if (newItem.EndDate.Value.ToString("yyyyMM") == nextEndMonth)
								newItem.Memo = "下個月對帳確認是否退租";
							else if (newItem.EndDate.Value < DateTime.Now)
								newItem.Memo = "已到期，確認是否退租";
						}
					}

					ls.Add(newItem);
				}
			}
			catch (Exception ex)
			{
				Velvevio.Debug.AppendLog(ex.ToString());
				// A bare throw keeps the original stack trace.
				throw;
			}

			return ls;
		}
	}
}
