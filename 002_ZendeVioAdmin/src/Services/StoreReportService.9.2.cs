/*
 * Two queries read OrderOther rows for the given order ids, both with billing target 200, one for
 * type 300 and one for type 100. Each can also filter on verified status and a one-month
 * verification window, sorts by OrderId then Id, logs its SQL, and then runs it.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using ZendeVio.Admin.Exceptions;
using ZendeVio.Admin.Helpers;
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Models.Project;
using ZendeVio.Admin.Models.Report.Store;
using ZendeVio.Admin.Models.Report.Store.Result;
using ZendeVio.Admin.Models.Request;
using ZendeVio.Core.Constants;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Exceptions;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interface;
using ZendeVio.Core.Models;
using ZendeVio.Core.Models.ZendeVioApi;
using ZendeVio.Core.Models.Request;
using ZendeVio.Core.Statics;
using ZendeVio.Core.Utils;
using ZendeVio.Core.Utils.Caliburn.Micro;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Velvevio;
using Su.Report;
using Su.Utility;
using static ZendeVio.Admin.Models.Report.Store.Result.Rentaltem;
using static ZendeVio.Admin.Statics.ControllerStatic;
using static ZendeVio.Admin.Statics.Data;
using static ZendeVio.Core.Constants.EnumAll;

namespace ZendeVio.Admin.Services;

public partial class StoreReportService : IStoreReportService
{
    /// <summary>
    /// 列印出貨對帳用的出租Bill
    /// </summary>
    /// <param name="orderIds">指定需要的 Orders.Id IN (1,2,3,4)</param>
    /// <returns></returns>
    public async Task<List<OrderOther>> GetReportBill(Query postBody, List<long> orderIds)
    {
        DateTime? startVerifiedMon = null;
        // MinValue is only a placeholder. While startVerifiedMon is null, the query's null check
        // short-circuits, so this bound is never compared.
        DateTime endVerifiedMon = DateTime.MinValue;
        if (postBody.VerifiedMon is not null && postBody.VerifiedMon > DateTime.MinValue)
        {
            startVerifiedMon = (DateTime)postBody.VerifiedMon;
            // The window is half-open. A VerifiedMon of M keeps rows with M <= VerifiedMonth < M
            // plus one month, so a mid-month M gives a window from that day to the same day next
            // month.
            endVerifiedMon = (DateTime)startVerifiedMon.Value.AddMonths(1);
        }


        //出租 orderOther == 驗收月份、帳務對象
        var query = this._orderOtherRepo.ReadOnly()
            .Where(r => r.DeleteDatetime == null && r.EN_Type == 300 && r.EN_BillingTarget == 200
            && (postBody.Verified < 0 || r.EN_Verified == postBody.Verified)
            && (startVerifiedMon == null || (r.VerifiedMonth >= startVerifiedMon && r.VerifiedMonth < endVerifiedMon))
            && orderIds.Contains(r.OrderId))
            .OrderBy(o => o.OrderId)
            .ThenBy(o => o.Id);

        // ToQueryString only renders the SQL text for the log; the database is not queried until
        // ToListAsync.
        Velvevio.Debug.AppendLog(query.ToQueryString(), false);
        Velvevio.Debug.AppendLog("\r\n", false);
        // An empty orderIds makes Contains false for every row, so the result is an empty list,
        // not null.
        var ltAllRentals = await query.ToListAsync();

        return ltAllRentals;
    }
    /// <summary>
    /// 列印驗收對帳用的出租Bill
    /// </summary>
    /// <param name="orderIds">指定需要的 Orders.Id IN (1,2,3,4)</param>
    /// <returns></returns>
    public async Task<List<OrderOther>> GetReportBillForVerify(Query postBody, List<long> orderIds)
    {
        DateTime? startVerifiedMon = null;
        DateTime endVerifiedMon = DateTime.MinValue;
        // A null VerifiedMon or one equal to MinValue turns the month filter off. Likewise, a
        // negative Verified in the query keeps every verified status.
        if (postBody.VerifiedMon is not null && postBody.VerifiedMon > DateTime.MinValue)
        {
            startVerifiedMon = (DateTime)postBody.VerifiedMon;
            // Same half-open one-month window as in GetReportBill.
            endVerifiedMon = (DateTime)startVerifiedMon.Value.AddMonths(1);
        }

        //出租 orderOther == 驗收月份、租借
        var query = this._orderOtherRepo.ReadOnly()
            .Where(r => r.DeleteDatetime == null && r.EN_Type == 100 && r.EN_BillingTarget == 200
            && (postBody.Verified < 0 || r.EN_Verified == postBody.Verified)
            && (startVerifiedMon == null || (r.VerifiedMonth >= startVerifiedMon && r.VerifiedMonth < endVerifiedMon))              
            && orderIds.Contains(r.OrderId))
            .OrderBy(o => o.OrderId)
            .ThenBy(o => o.Id);

        Velvevio.Debug.AppendLog(query.ToQueryString(), false);
        Velvevio.Debug.AppendLog("\r\n", false);
        // Rows come back ordered by OrderId, then Id.
        var ltAllRentals = await query.ToListAsync();
        return ltAllRentals;
    }
}
