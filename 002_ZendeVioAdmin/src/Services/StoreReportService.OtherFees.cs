/*
 * Loads the extra-fee rows of an order list for the store report, one query per fee kind. Both
 * methods read the order-other repository without tracking and apply the same filters. They log
 * the generated SQL and return the rows ordered by order and then by row id.
 */
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.Report.Store;
using static ZendeVio.Admin.Models.Report.Store.Result;
using ZendeVio.Core.Entities;
using ZendeVio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Linq.Expressions;
using Su = Velvevio;

namespace ZendeVio.Admin.Services
{
    public partial class StoreReportService : IStoreReportService
    {
        /// <summary>
        /// Returns the non-deleted EN_Type 300 rows with billing target 200 that belong to the
        /// given orders.
        /// </summary>
        private async Task<List<OrderOther>> GetConsumableFees(List<long> orderIds, Query postBody)
        {
            // A null start turns the month filter off, and the MinValue end is then never
            // compared.
            DateTime? startVerifiedMon = null;
            var endVerifiedMon = DateTime.MinValue;

            // A VerifiedMon on the 15th of a month gives the half-open window from that day up to
            // the 15th of the next month. It is not snapped to the first of the month.
            if (postBody.VerifiedMon != null && postBody.VerifiedMon > DateTime.MinValue)
            {
                startVerifiedMon = (DateTime)postBody.VerifiedMon;
                endVerifiedMon = ((DateTime)startVerifiedMon).AddMonths(1);
            }


            // A negative Verified value matches every verification state. The Contains call on
            // orderIds matches no rows when the list is empty.
            var z = _orderOtherRepo.ReadOnly()
                            .Where(r => r.DeleteDatetime == null
                            && r.EN_Type == 300
                            && r.EN_BillingTarget == 200
                            && (postBody.Verified < 0 || r.EN_Verified == postBody.Verified)
                            && (startVerifiedMon == null || (r.VerifiedMonth >= startVerifiedMon && r.VerifiedMonth < endVerifiedMon))
                            && orderIds.Contains(r.OrderId))
                            .OrderBy(o => o.OrderId)
                            .ThenBy(o => o.Id);

            // The query's SQL text is logged before it runs, and a CRLF line separates each entry.
            Su.Debug.AppendLog(z.ToQueryString());
            Su.Debug.AppendLog("\r\n");
            return await z.ToListAsync();
        }


        /// <summary>
        /// Same filters as GetConsumableFees, except EN_Type is 100.
        /// </summary>
        private async Task<List<OrderOther>> GetOtherFreightage(List<long> orderIds, Query postBody)
        {
            DateTime? startVerifiedMon = null;
            var endVerifiedMon = DateTime.MinValue;

            // The month window is built the same way as in GetConsumableFees.
            if (postBody.VerifiedMon != null && postBody.VerifiedMon > DateTime.MinValue)
            {
                startVerifiedMon = (DateTime)postBody.VerifiedMon;
                endVerifiedMon = ((DateTime)startVerifiedMon).AddMonths(1);
            }


            var z = _orderOtherRepo.ReadOnly()
                            .Where(r => r.DeleteDatetime == null
                            && r.EN_Type == 100
                            && r.EN_BillingTarget == 200
                            && (postBody.Verified < 0 || r.EN_Verified == postBody.Verified)
                            && (startVerifiedMon == null || (r.VerifiedMonth >= startVerifiedMon && r.VerifiedMonth < endVerifiedMon))
                            && orderIds.Contains(r.OrderId))
                            .OrderBy(o => o.OrderId)
                            .ThenBy(o => o.Id);

            // The SQL is logged before it runs here too.
            Su.Debug.AppendLog(z.ToQueryString());
            Su.Debug.AppendLog("\r\n");
            return await z.ToListAsync();
        }
    }
}
