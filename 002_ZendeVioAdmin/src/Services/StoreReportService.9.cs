/*
 * Builds the rental lines of a store report from rental report rows. Rows rented as rentals are
 * copied into bills, and the matching non-deleted orders, their details and the stock property
 * rows are loaded through EF Core. Bills are grouped by order, product, verification state,
 * verified month and buy type into one Rentaltem each. Each item then gets its stock property
 * numbers, a first date and, for unverified recoverable rentals still running, a memo. Progress is
 * written to Velvevio.Debug, and any exception is logged there before being rethrown.
 */
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Models.Report.Store.Param;
using ZendeVio.Admin.Models.Report.Store.Result;
using ZendeVio.Core.Constants;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZendeVio.Core.Extensions;
using ZendeVio.Infrastructure.Services;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using ZendeVio.Admin.Models;

namespace ZendeVio.Admin.Services
{
	public partial class StoreReportService : IStoreReportService
	{
        /// <summary>
        /// Numeric values compared against EN_RentedFor; only rental is used in this method.
        /// </summary>
        private enum enVerifiedType
        {
            rental = 100,
            freightage = 200,
            consumableFee = 300
        }
        /// <summary>
        /// endDate is the report's period end; the month after it drives the memo check below.
        /// </summary>
        public async Task<List<Rentaltem>> GetRentalItems(List<VStoreRentalReport> ltAllRentals, DateTime endDate)
        {
            Velvevio.Debug.AppendLog($"---- GetRentalItems ----", true);
            List<Rentaltem> ltRentaltem = new();

            try
            {
                // Keeps only rows rented as rentals, dropping freightage and consumable-fee rows;
                // ToList builds a new list, so the caller's list is unchanged.
                ltAllRentals = ltAllRentals.Where(o => o.EN_RentedFor == (int)enVerifiedType.rental).ToList();
                List<ReportStoreBill> ltBills = new List<ReportStoreBill>();
                foreach (var r in ltAllRentals)
                {
                    var o = new ReportStoreBill();
                    ConvertHelper.Reflection(o, r);
                    ltBills.Add(o);
                    string[] s = new string[] { r.OrderNum, ", ", r.StartDate.ToString(), ", ", r.EndDate.ToString() };

                    Velvevio.Debug.AppendLog(String.Concat(s), true);
                }

                var nextMonth = endDate.AddMonths(1);
                var nextMonthStr = nextMonth.ToString("yyyyMM");

                // Bills are matched to order mains through GroupOrderNum, not their own order
                // number.
                List<string> ltOrderNums = ltBills.Select(o=>o.GroupOrderNum).Distinct().ToList();
                
                // EF Core turns Contains into an SQL IN list; soft-deleted order mains are
                // excluded.
                var ltOrderMainIdAll = await this._orderMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltOrderNums.Contains(r.OrderNum)).Select(r=>r.Id).ToListAsync();
                

                var ltOrderDetails = await this._orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltOrderMainIdAll.Contains(r.OrderId)).ToListAsync();
                // A detail whose OriginalId is -1 is looked up by its own Id, and any other detail
                // by its OriginalId. As a result, stock rows are fetched for the original detail
                // wherever one exists.
                var orderDetailIds = ltOrderDetails.Select(o=> o.OriginalId == -1? o.Id : o.OriginalId).ToList();
                var ltStockProperties = await this._orderDetailWithStockRepo.ReadOnly().Where(r => orderDetailIds.Contains(r.OrderDetailId)).ToListAsync();


                // Within each group, StartDate is the earliest start and EndDate the latest end.
                // PeriodQty sums every row's periods, and EN_Status comes from the highest
                // DetailId. OriginalDetailId is the first positive value or 0, and the remaining
                // fields come from the first row.
                var tmpRentals = ltBills.GroupBy(o => new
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
                    OriginalDetailId = g.Where(o=>o.OriginalDetailId > 0).Select(o => o.OriginalDetailId).FirstOrDefault(),
                    ParentProductId = g.First().ParentProductId,
                    ProductId = g.Key.ProductId,
                    EN_Recovery = g.First().EN_Recovery,
                    ProductCode = g.First().ProductCode,
                    SeatWidthAttrName = g.First().SeatWidthAttrName,
                    StartDate = g.Min(o => o.StartDate),
                    EndDate = g.Max(o => o.EndDate),
                    EN_PeriodType = g.First().EN_PeriodType,
                    PeriodQty = g.Sum(o => OrderHelper.PeriodQty(o.EN_PeriodType, o.StartDate, o.EndDate)),
                    UnitPrice = g.First().UnitPrice,
                    Cost = g.First().Cost,
                    Qty = g.First().Qty,
                    EN_BuyType = g.Key.EN_BuyType,
                    EN_Status = g.OrderByDescending(o => o.DetailId).First().EN_Status,
                    EN_Verified = g.Key.EN_Verified,
                    VerifiedMonth = g.Key.VerifiedMonth,
                });
                Velvevio.Debug.AppendLog(JsonHelper.ToJson(tmpRentals), true);
                foreach (var o in tmpRentals)
                {
                    var newRow = new Rentaltem();
                    ConvertHelper.Reflection(newRow, o);

                    //租賃機編
                    if(o.OriginalDetailId > 0)
                    {
                        // Property numbers follow the original detail when the group has one;
                        // otherwise they come from the group's own detail ids.
                        newRow.StockPropertyNos = ltStockProperties.Where(s=>s.OrderDetailId == o.OriginalDetailId).Select(s=>s.PropertyNo).ToList();
                    }
                    else
                    {
                        newRow.StockPropertyNos = ltStockProperties.Where(s=>o.OrderDetailIds.Contains(s.OrderDetailId)).Select(s=>s.PropertyNo).ToList();
                    }


                    // If no loaded detail has that Id, FirstDate falls back to the group's
                    // earliest start. This covers OriginalDetailId 0 and originals on deleted or
                    // other orders.
                    var order_detail_first = ltOrderDetails.FirstOrDefault(d=> d.Id == o.OriginalDetailId);
                    if(order_detail_first != null) {
                        newRow.FirstDate = order_detail_first.StartDate;
                    }else {
                        newRow.FirstDate = newRow.StartDate;
                    }

                    //未對帳且需回收時，結束日在下個月之前、已到期、租賃中，註記狀態
                    if (newRow.EN_BuyType != (int)enOrderDetailBuyType.purchase &&
                        newRow.EN_Verified == (int)enOrderDetailVerified.Unconfirmed &&
                        o.EN_Recovery == (int)enProductRecovery.Yes
                        )
                    {
                        // Rows with no end date, or with a status at or past Expired in enum
                        // order, get no memo.
                        if (newRow.EndDate != null && newRow.EN_Status < (int)enOrderDetailStatus.Expired)
                        {

                            // AddMonths clamps the day, so an endDate on the 31st still yields the
                            // following month, and any row ending in that month is flagged.
                            if (newRow.EndDate.Value.ToString("yyyyMM") == nextMonthStr)
                            {
                                newRow.Memo = "下個月對帳確認是否退租";
                            }
                            else if (newRow.EndDate.Value < DateTime.Now)
                            {
                                newRow.Memo = "已到期，確認是否退租";
                            }
                        }

                    }

                    ltRentaltem.Add(newRow);
                }

                
            }
            catch (Exception ex)
            {
                // The bare throw rethrows with the original stack trace after logging.
                Velvevio.Debug.AppendLog(ex.ToString(), true);
                throw;
            }

            // Empty when no rows were rentals.
            return ltRentaltem;
        }
	}
}
