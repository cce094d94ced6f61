/*
 * Builds a repair history report for stock items in two stages. RepairHistoryQuery composes a
 * query that filters stock rows and product rows by the posted criteria, inner-joins them on
 * product id and orders the result. Only the category id lookup inside it runs right away; the
 * rest stays unexecuted. GetRepairHistoryList then takes a list of items, such as one produced by
 * running that query, and fills in category names, seat width name, repair totals and rent-to-sale
 * details. It does this with five batched lookups rather than one query per item.
 */
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.ReportService.RepairHistory;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Interfaces;
using static ZendeVio.Core.Enums.ProductAttributes;
using static ZendeVio.Admin.Models.ReportService.RepairHistory.ResultItem;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using AttributesType = ZendeVio.Core.Enums.ProductAttributes.Type;

namespace ZendeVio.Admin.Services
{
    public partial class ReportService : IReportService
    {
        /// <summary>
        /// Returns the query unexecuted, so it can still be counted or paged. A null or -1 category
        /// id, or a StockId of -1, means no filter on that field.
        /// </summary>
        public IOrderedQueryable<ResultItem> RepairHistoryQuery(Query postBody)
        {
            // Runs at once to get the undeleted child category ids of the chosen parent. With no
            // parent chosen it holds every undeleted id, but the product filter then skips it
            // through the same null or -1 check.
            List<long> cateIds = _categoryRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null
                    && (postBody.ParentCateId == null
                        || postBody.ParentCateId == -1
                        || r.ParentId == postBody.ParentCateId)).Select(r => r.Id).ToList();

            string keyword = "";
            // A null or whitespace keyword leaves keyword empty, which turns off the code and name
            // filter below; "  AbC " becomes "abc".
            if (postBody.Keyword != null && postBody.Keyword.Trim().Length > 0)
            {
                keyword = postBody.Keyword.Trim().ToLower();
            }

            // PropertyNo matches as a case-insensitive substring. Null or empty SeatWidthAttrs and
            // Status lists skip those filters. Once any seat width is requested, stocks with a
            // null SeatWidthAttrId are excluded.
            var stocks = _stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null
                        && (postBody.StockId == -1 || (r.Id == postBody.StockId))
                        && (postBody.PropertyNo == null || r.PropertyNo.ToLower().Contains(postBody.PropertyNo.Trim().ToLower()))
                        && (postBody.SeatWidthAttrs == null || postBody.SeatWidthAttrs.Count == 0 || (r.SeatWidthAttrId != null && postBody.SeatWidthAttrs.Contains((long)r.SeatWidthAttrId)))
                        && (postBody.Status == null || postBody.Status.Count == 0 || postBody.Status.Contains((int)r.Status)));
            // Parent and category filters must both hold, so a CategoryId outside the chosen
            // parent yields no rows.
            var products = _productMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null
                && (postBody.ParentCateId == null
                        || postBody.ParentCateId == -1
                        || cateIds.Contains(r.CategoryId))
                && (postBody.CategoryId == null
                        || postBody.CategoryId == -1
                        || r.CategoryId == postBody.CategoryId)
                && (keyword == ""
                        || keyword.Length <= 0
                        || r.ProductCode.ToLower().Contains(keyword)
                        || r.Name.ToLower().Contains(keyword)));
            // Inner join: a stock whose product is deleted or filtered out is dropped from the
            // report.
            var result = from _stock in stocks
                         join _product in products
                         on _stock.ProductId equals _product.Id
                         select new ResultItem
                         {
                             StockId = _stock.Id,
                             ProductId = _stock.ProductId,
                             SeatWidthAttrId = _stock.SeatWidthAttrId,
                             CoverImage = _stock.CoverImage,
                             PropertyNo = _stock.PropertyNo,
                             Status = _stock.Status,
                             CreateDatetime = _stock.CreateDatetime,
                             ProductCode = _product.ProductCode,
                             ProductName = _product.Name,
                             CategoryId = _product.CategoryId,
                             ProductSort = _product.Sort
                         };

            var orderedResult = result.OrderBy(r => r.ProductCode).ThenBy(r => r.PropertyNo);
            // ToQueryString only renders the SQL for the log; it does not run the query.
            Velvevio.Debug.AppendLog(orderedResult.ToQueryString(), false);
            Velvevio.Debug.AppendLog("\r\n", false);
            return orderedResult;
        }


        /// <summary>
        /// Fills in and returns the same item objects passed in; null or empty input gives an empty
        /// list.
        /// </summary>
        public async Task<List<ResultItem>> GetRepairHistoryList(List<ResultItem> entities)
        {
            List<ResultItem> ltRes = new List<ResultItem>();
            if (entities != null && entities.Count > 0)
            {
                List<long> ltCategoryIds = entities.Select(o => o.CategoryId).Distinct().ToList();
                List<ProductCategory> ltCategoryAll = await _categoryRepo.ReadOnly()
                    .Where(r => r.DeleteDatetime == null && ltCategoryIds.Contains(r.Id)).ToListAsync();
                // Parent ids come from the loaded categories, so a parent is found only if its
                // child category is itself undeleted.
                List<long?> ltParentCategoryIds = ltCategoryAll.Select(o => o.ParentId).Distinct().ToList();
                List<ProductCategory> ltParentCategoryAll = await _categoryRepo.ReadOnly()
                    .Where(r => r.DeleteDatetime == null && ltParentCategoryIds.Contains(r.Id)).ToListAsync();
                List<ProductAttributes> ltAttributesAll = await _productService.GetProductAttributes(null);
                // Repairs for every stock in the input are loaded in one query and grouped per
                // item in memory below.
                List<StockRepairing> ltRepairingAll = await _stockRepairingRepo.ReadOnly()
                    .Where(r => r.DeleteDatetime == null
                        && (entities.Select(o => o.StockId).Contains(r.StockId))).ToListAsync();
                List<ZendeVio.Core.Entities.RentToSale> ltRentToSaleAll = await _rentToSaleRepo.ReadOnly()
                    .Where(r => r.DeleteDatetime == null
                        && (entities.Select(o => o.StockId).Contains(r.StockId))).ToListAsync();

                foreach (ResultItem entity in entities)
                {
                    // A deleted or missing category leaves CategoryName, ParentCategoryId and
                    // ParentCategoryName unset.
                    ProductCategory category = ltCategoryAll.Where(o => o.Id == entity.CategoryId).FirstOrDefault();
                    if (category != null)
                    {
                        entity.CategoryName = category.Name;
                        entity.ParentCategoryId = category.ParentId;
                        ProductCategory parentCategory = ltParentCategoryAll.Where(o => o.Id == category.ParentId).FirstOrDefault();
                        if (parentCategory != null)
                        {
                            entity.ParentCategoryName = parentCategory.Name;
                        }
                    }

                    // seat width attrs
                    if (entity.SeatWidthAttrId > 0)
                    {
                        // A null SeatWidthAttrId fails the > 0 test above. A match also needs the
                        // attribute to be of the seat width type, not just the same id.
                        ProductAttributes? seatWidthAttr = ltAttributesAll
                            .Where(o => o.EN_Type == (int)AttributesType.座寬
                                && o.Id == entity.SeatWidthAttrId).FirstOrDefault();
                        if (seatWidthAttr != null)
                        {
                            entity.SeatWidthAttrName = seatWidthAttr.Name;
                        }
                    }

                    // repairing list
                    var repairings = ltRepairingAll.Where(o => o.StockId == entity.StockId);
                    // A stock with no repairs gets a count of 0 and a cost of 0.
                    entity.RepairingCount = repairings.Count();
                    entity.RepairingCost = repairings.Sum(o => o.Cost);

                    // rent to sale
                    entity.RentToSale = ltRentToSaleAll.Where(o => o.StockId == entity.StockId)
                        .Select(o => new ZendeVio.Admin.Models.ReportService.RepairHistory.RentToSale
                        {
                            EN_PaymentStatus = o.EN_PaymentStatus,
                            PaymentDatetime = o.PaymentDatetime,
                            Amount = o.Amount
                        }).FirstOrDefault();

                    // Items are kept even when lookups find nothing. RentToSale is null without a
                    // record; otherwise it is the first one found, with no ordering applied.
                    ltRes.Add(entity);
                }

            }
            return ltRes;
        }
    }
}
