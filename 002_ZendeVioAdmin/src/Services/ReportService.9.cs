/*
 * Turns rental report rows into report list items, each paired with a stock record and its order's
 * summed extra fees. Stock for all rows comes from one batched lookup by order detail ids and is
 * then matched to each row in memory, while extra fees are fetched separately for each row by
 * order id. The output keeps the input order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Models.Stock;
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Models.Report.Rental.Result;

namespace ZendeVio.Admin.Services
{
    public partial class ReportService : IReportService
    {
        private async Task<List<ZendeVio.Admin.Models.Report.Rental.Result.ListItem>> ToRentalReportItemsAsync(List<VOrderRentalReport> entities)
        {
            var report = new List<ZendeVio.Admin.Models.Report.Rental.Result.ListItem>();

            // Original detail ids are added so that a row whose own detail has no stock can fall
            // back to the stock of its original detail; ids of zero or less are left out.
            List<long> orderDetailIds = entities.Select(o => o.OrderDetailId).ToList();
            orderDetailIds.AddRange(
                entities.Where(o => o.OrderDetailOriginalId > 0)
                    .Select(o => o.OrderDetailOriginalId)
            );

            var stockObjs = await _repoStock.GetListByDetailIdsAsync(orderDetailIds);

            foreach (var entity in entities)
            {
                var stockObj = stockObjs.FirstOrDefault(o => o.OrderDetailId == entity.OrderDetailId)?.stockObj;
                // Fallback order is own detail id, then original detail id, then a placeholder. A
                // placeholder for an original id carries only that id, and a row without one gets
                // a zeroed item marked IsNew.
                if (stockObj is null)
                {
                    if (entity.OrderDetailOriginalId > 0)
                    {
                        stockObj = stockObjs.FirstOrDefault(o => o.OrderDetailId == entity.OrderDetailOriginalId)?.stockObj
                            ?? new ZendeVio.Core.Models.Stock.ListItem
                            {
                                Id = entity.OrderDetailOriginalId
                            };
                    }
                    else
                    {
                        stockObj = new ZendeVio.Core.Models.Stock.ListItem
                        {
                            Id = 0,
                            ProductId = 0,
                            ProductLevelId = 0,
                            StockStatus = StockListStatus.IsNew
                        };
                    }
                }

                var orderOthers = await _repoOrderOther.GetListByOrderIdAsync(entity.OrderMainId);
                // Fees are totalled per EN_Type, so two rows of one type with fees 100 and 50
                // become a single item with Fee 150.
                var others = orderOthers.Where(o => o.OrderId == entity.OrderMainId)
                    .GroupBy(o => o.EN_Type)
                    .Select(g =>
                    {
                        return new ZendeVio.Admin.Models.Report.Rental.Result.OtherItem
                        {
                            EN_Type = g.Key,
                            Fee = g.Sum(o => o.Fee)
                        };
                    })
                .ToList();


                ZendeVio.Admin.Models.Report.Rental.Result.ListItem item = new(entity, others, stockObj);
                item.Fields().NextPayDate();

                report.Add(item);
            }

            return report;
        }
    }
}
