/*
 * Serves a paged list of stock in and out events for one market. Live event logs are filtered by
 * date range and event type, then inner-joined to live stock units (optionally matched by property
 * number) and to the market's products. The results are sorted newest event first, then counted
 * and paged in the database. Only the rows on the page are turned into result items, with seat
 * width names added from the product attributes.
 */
using static ZendeVio.Admin.Models.Oem.Report.StockEvent;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ZendeVio.Core.Constants;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeVio.Admin.WebApi;

public partial class OemController : BaseApiController
{

  #region Get StockEvent Logs
  /// <summary>
  /// 取得出入庫紀錄
  /// </summary>
  [HttpPost, Route("stock/event/logs")]
  public async Task<object> GetStockEventLogs([FromBody] Query postBody)
  {
    Velvevio.Debug.AppendLog(@"=================================== OemController.GetStockEventLogs ====================================", true);
    // 取出指定市場場域
    if (postBody.MarketId == -1)
      postBody.MarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);

    // Events of type 9999 are always left out. StartDate is inclusive. The end bound is EndDate
    // plus one day, exclusive, so an end date at midnight covers that whole day. A null or empty
    // EventType list means every type.
    var query = _stockEventLogRepo.ReadOnly()
      .Where((eventLog) =>
        eventLog.DeleteDatetime == null
        && eventLog.EN_Type != 9999
                && (
                  (postBody.StartDate == null) || (postBody.StartDate != null && postBody.StartDate.ToString().Length > 0 && eventLog.EventDate >= postBody.StartDate)
                  )
                && (
                  (postBody.EndDate == null) || (postBody.EndDate != null && postBody.EndDate.ToString().Length > 0 && eventLog.EventDate < postBody.EndDate.Value.AddDays(1))
                  )
                && (
                  (postBody.EventType == null || postBody.EventType.Count == 0) || postBody.EventType.Contains(eventLog.EN_Type)
                  )
      )
      .Join(
                _stockRepo.ReadOnly()
                  .Where((r) =>
                    r.DeleteDatetime == null
                    && (postBody.PropertyNo == null || (r.PropertyNo!.ToLower().Contains(postBody.PropertyNo.Trim().ToLower())))
                  ),
                _eventLog => _eventLog.StockId,
                _stock => _stock.Id,
                (_eventLog, _stock) => new
                {
                  eventLog = _eventLog,
                  stock = _stock
                }
      )
      .Join(
                _productMainRepo.ReadOnly()
                  .Where((r) =>
                    r.DeleteDatetime == null
                    && ((postBody.MarketId == -1) || (r.MarketId == postBody.MarketId))
                  ),
                obj => obj.stock.ProductId,
                product => product.Id,
                (_obj, _product) => new
                {
                  _obj.eventLog,
                  _obj.stock,
                  product = _product
                }
      )
      .OrderByDescending(o => o.eventLog.EventDate)
      .ThenBy(o => o.product.Id)
      .ThenBy(o => o.stock.SeatWidthAttrId)
      .ThenBy(o => o.stock.PropertyNo);

    // Logs the SQL text only; the query runs at the Count and ToListAsync calls below.
    Velvevio.Debug.AppendLog(query.ToQueryString(), true);

    // The total covers every matching event, not just the current page.
    var totalCount = query.Count();
    // CurrentPage is 1-based. For example, page 2 with a PageSize of 10 skips the first 10 rows.
    var queryResult = await query
                    .Skip(postBody.PageSize * (postBody.CurrentPage - 1))
                    .Take(postBody.PageSize)
                    .ToListAsync();
    var list = new List<ResultItem>();
    if (queryResult != null && queryResult.Count > 0)
    {
      // Loaded only when the page has rows. The result is nullable, so the lookup below tolerates
      // a null list.
      List<ProductAttributes>? attributes = await _productService.GetProductAttributes();

      foreach (var entity in queryResult)
      {

        ResultItem item = new()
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

        // The attribute is matched by id alone. A null, zero or negative id leaves
        // SeatWidthAttrName unset.
        if (entity.stock.SeatWidthAttrId is not null and > 0)
        {
          ProductAttributes? attr = attributes?.FirstOrDefault(o => o.Id == entity.stock.SeatWidthAttrId);
          if (attr != null)
            item.SeatWidthAttrName = attr.Name;
        }

        list.Add(item);
      }
    }

    // The paging figures are based on totalCount, not on the length of this page.
    return ConvertHelper.GetPageList(list, totalCount, postBody.CurrentPage, postBody.PageSize);
  }
  #endregion
}
