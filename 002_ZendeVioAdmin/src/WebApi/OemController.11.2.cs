/*
 * Serves a paged stock event report. It filters event logs, joins each log to its stock row and
 * then to that stock's product, sorts and counts the joined rows, and loads one page. Each row on
 * the page becomes a result item, and its seat width name is looked up in a product attribute
 * list. A market id of -1 is first replaced with the calling member's market, because the product
 * filter reads that id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using ZendeVio.Admin.Models.Consumer;
using ZendeVio.Admin.Models.ErpStock;
using ZendeVio.Admin.Models.Oem;
using ZendeVio.Admin.Models.Oem.OemStock;
using ZendeVio.Admin.Models.Oem.Report.StockEvent;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Exceptions;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Interfaces.ErpStock;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace ZendeVio.Admin.WebApi;

public partial class OemController
{
    [HttpPost("GetStockEventLogs")]
    public async Task<ResultViewModel<ZendeVio.Admin.Models.Oem.Report.StockEvent.ResultItem>> GetStockEventLogs(ZendeVio.Admin.Models.Oem.Report.StockEvent.Query postBody)
    {
        Velvevio.Debug.AppendLog("=================================== OemController.GetStockEventLogs ====================================", true);

        if (postBody.MarketId == -1)
        {
            var memberMarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            // If the member's market also comes back as -1, the product query applies no market
            // filter.
            postBody.MarketId = memberMarketId;
        }
        
        //temp query
        var queryTemp = _stockEventLogRepo.ReadOnly()
            .Where(
                r => (r.DeleteDatetime == null)
                     && (r.EN_Type != 9999)
                     && ((postBody.StartDate == null) ||
                         ((postBody.StartDate != null) && (postBody.StartDate.ToString().Length > 0))
                         && (r.EventDate >= postBody.StartDate))
                     && ((postBody.EndDate == null) || ((postBody.EndDate != null) &&
                                                        (postBody.EndDate.ToString().Length > 0))
                         && (r.EventDate < postBody.EndDate!.Value.AddDays(1)))
                     && ((postBody.EventType == null || postBody.EventType.Count == 0)
                         || (postBody.EventType.Contains(r.EN_Type)))
            );
        
        // The event log query drops type 9999 and deleted rows. Its end date is inclusive, because
        // it compares against EndDate plus one day: an end of the 10th keeps events until the 11th
        // begins. This stock query matches PropertyNo as a trimmed, case-insensitive substring,
        // and a null PropertyNo skips the filter.
        var queryTemp2 = _stockRepo.ReadOnly()
            .Where(r =>
                (r.DeleteDatetime == null) &&
                (
                    (postBody.PropertyNo == null) || (r.PropertyNo.ToLower().Contains(postBody.PropertyNo.Trim().ToLower()))
                )
            );

        Expression<Func<OemStockEventLog, long>> ExprJoin1 = eventLog => eventLog.StockId;
        Expression<Func<OemStock, long>> ExprJoin2 = stock => stock.Id;
        // This is an inner join, so a log whose stock is deleted or fails the property filter is
        // left out of both the count and the page.
        var datas2 = queryTemp
            .Join(queryTemp2, ExprJoin1, ExprJoin2, (_eventLog, _stock) => new {eventLog = _eventLog, stock = _stock});

        // The market filter is skipped only when MarketId is still -1. Products that are deleted
        // or in another market remove their logs through the next join.
        var queryTemp3 = _productMainRepo.ReadOnly().Where(r => 
                (r.DeleteDatetime == null) &&
                (
                    (postBody.MarketId == -1) || (r.MarketId == postBody.MarketId)
                )
            );
        Expression<Func<OemProductMain, long>> ExprJoin4 = product => product.Id;
        // Newest events come first. Ties are ordered by product, seat width and property number,
        // so rows with the same event date keep a fixed order from page to page.
        var query5 = datas2
            .Join(queryTemp3, obj => obj.stock.ProductId, ExprJoin4,
                (_obj, _product) => new {eventLog = _obj.eventLog, stock = _obj.stock, product = _product})
            .OrderByDescending(o => o.eventLog.EventDate)
            .ThenBy(o => o.product.Id)
            .ThenBy(o => o.stock.SeatWidthAttrId)
            .ThenBy(o => o.stock.PropertyNo);
        
        Velvevio.Debug.AppendLog(query5.ToQueryString(), true);

        // The total is counted over the full filtered join before paging, and this count runs
        // synchronously.
        var count = query5.Count();

        // The page is one-based. For example, PageSize 20 with CurrentPage 3 skips 40 rows and
        // takes 20.
        var dataList = await query5
            .Skip(postBody.PageSize * (postBody.CurrentPage - 1))
            .Take(postBody.PageSize)
            .ToListAsync();

        
        var rows = new List<ZendeVio.Admin.Models.Oem.Report.StockEvent.ResultItem>();
        if ((dataList != null) && (dataList.Count > 0))
        {
            // The attribute list is fetched once per request, and only when the page has rows.
            var allSeatWidthAttr = await _productService.GetProductAttributes(null);
            foreach (var entity in dataList)
            {
                var item = new ZendeVio.Admin.Models.Oem.Report.StockEvent.ResultItem()
                {
                    StockId = entity.eventLog.StockId,
                    EventDate = entity.eventLog.EventDate,
                    EN_Type = entity.eventLog.EN_Type,
                    LogMemo = entity.eventLog.Memo,
                    
                    ProductId = entity.stock.ProductId,
                    ProductName = entity.product.Name,
                    ProductCode = entity.product.ProductCode,
                    CoverImage = entity.product.CoverImage,
                    MarketId = entity.product.MarketId,
                    PropertyNo = entity.stock.PropertyNo,
                    SeatWidthAttrId = entity.stock.SeatWidthAttrId
                };
                // A null SeatWidthAttrId counts as 0, so no lookup is made. SeatWidthAttrName
                // stays unset when the id is not positive or no attribute matches.
                if (((long)(entity.stock.SeatWidthAttrId ?? default)) > 0)
                {
                    var seatWidthAttr = allSeatWidthAttr.FirstOrDefault(r => r.Id == (long)entity.stock.SeatWidthAttrId);
                    if(seatWidthAttr != null)
                    {
                        item.SeatWidthAttrName = seatWidthAttr.Name;
                    }
                }

                rows.Add(item);
            }
        }

        // The page rows are passed with the total count from before paging, so callers can work
        // out the number of pages.
        return ConvertHelper.GetPageList(rows, count, postBody.CurrentPage, postBody.PageSize);
    }
}
