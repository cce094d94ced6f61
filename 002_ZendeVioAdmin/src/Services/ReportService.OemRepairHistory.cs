/*
 * Builds the repair-history report over the OEM tables in two steps. OemRepairHistoryQuery
 * composes a deferred query that filters stock units and products separately, inner-joins them on
 * the product id and sorts them. The caller can page that query before running it.
 * GetOemRepairHistoryList then takes the loaded rows and fills in category, parent category and
 * seat width names plus repair totals. It does this with a fixed set of batched lookups rather
 * than one query per row.
 */
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.ReportService.RepairHistory;
using ZendeVio.Core.Entities;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using AttributesType = ZendeVio.Core.Enums.ProductAttributes.Type;

namespace ZendeVio.Admin.Services
{
    /// <summary>
    /// OEM twin of ReportService.RepairHistory.cs: the same repair history built on the OEM stock, product,
    /// category and repair tables, limited to one market unless MarketId is -1.
    /// </summary>
    public partial class ReportService : IReportService
    {
        /// <summary>
        /// Returns an ordered query that has not yet run. Each filter lets every row through on its
        /// "no choice" value: -1 for StockId, ParentCateId and CategoryId, null for PropertyNo and
        /// ParentCateId, and a null or empty list for SeatWidthAttrs and Status.
        /// </summary>
        public IOrderedQueryable<ResultItem> OemRepairHistoryQuery(Query postBody)
        {
            // Child category ids of the chosen parent, used by the product filter below.
            List<long> cateIds = _oemCategoryRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null
                    && (postBody.ParentCateId == null
                        || postBody.ParentCateId == -1
                        || r.ParentId == postBody.ParentCateId)).Select(r => r.Id).ToList();

            // An empty keyword turns off the code and name search below. A keyword of only spaces
            // is trimmed to nothing and also turns it off.
            string keyword = "";
            if (postBody.Keyword != null && postBody.Keyword.Trim().Length > 0)
            {
                keyword = postBody.Keyword.Trim().ToLower();
            }

            // When seat widths are chosen, units with no seat width are dropped rather than
            // matched. The property number search is a case-insensitive substring match on the
            // trimmed input.
            var stocks = _oemStockRepo.ReadOnly().Where(r => r.DeleteDatetime == null
                        && (postBody.StockId == -1 || (r.Id == postBody.StockId))
                        && (postBody.PropertyNo == null || r.PropertyNo.ToLower().Contains(postBody.PropertyNo.Trim().ToLower()))
                        && (postBody.SeatWidthAttrs == null || postBody.SeatWidthAttrs.Count == 0 || (r.SeatWidthAttrId != null && postBody.SeatWidthAttrs.Contains((long)r.SeatWidthAttrId)))
                        && (postBody.Status == null || postBody.Status.Count == 0 || postBody.Status.Contains((int)r.Status)));
            // cateIds is read only when a parent category is chosen, so a product must fall under
            // that parent. If CategoryId is also set, it must be that exact child as well.
            var products = _oemProductMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null
                && (postBody.MarketId == -1 || r.MarketId == postBody.MarketId)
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
            // This is an inner join, so a stock unit whose product is deleted or filtered out
            // drops out of the report.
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
                             MarketId = _product.MarketId,
                             ProductCode = _product.ProductCode,
                             ProductName = _product.Name,
                             CategoryId = _product.CategoryId,
                             ProductSort = _product.Sort
                         };

            // Sorting happens in the database, so pages taken from the returned query follow
            // product code, then property number.
            var orderedResult = result.OrderBy(r => r.ProductCode).ThenBy(r => r.PropertyNo);
            // Writes the generated SQL to the debug log. ToQueryString only renders the text; it
            // does not run the query.
            Velvevio.Debug.AppendLog(orderedResult.ToQueryString(), false);
            Velvevio.Debug.AppendLog("\r\n", false);
            return orderedResult;
        }

        /// <summary>
        /// Fills category names, seat width and repair count and cost for rows from
        /// OemRepairHistoryQuery. OEM units have no rent-to-sale record, so RentToSale stays null.
        /// </summary>
        public async Task<List<ResultItem>> GetOemRepairHistoryList(List<ResultItem> entities)
        {
            // Stays empty for a null or empty input, so callers always get a list back.
            List<ResultItem> ltRes = new List<ResultItem>();
            if (entities != null && entities.Count > 0)
            {
                // Each lookup below is loaded once for the whole page and matched in memory inside
                // the loop. The same four repository reads plus one attribute load are made
                // whatever the page size.
                List<long> ltCategoryIds = entities.Select(o => o.CategoryId).Distinct().ToList();
                List<OemProductCategory> ltCategoryAll = await _oemCategoryRepo.ReadOnly()
                    .Where(r => r.DeleteDatetime == null && ltCategoryIds.Contains(r.Id)).ToListAsync();
                // ParentId is nullable, so a top-level category puts null into this list, and null
                // matches no category id.
                List<long?> ltParentCategoryIds = ltCategoryAll.Select(o => o.ParentId).Distinct().ToList();
                List<OemProductCategory> ltParentCategoryAll = await _oemCategoryRepo.ReadOnly()
                    .Where(r => r.DeleteDatetime == null && ltParentCategoryIds.Contains(r.Id)).ToListAsync();
                List<ProductAttributes> ltAttributesAll = await _productService.GetProductAttributes(null);
                List<long> ltStockIds = entities.Select(o => o.StockId).ToList();
                // Deleted repair records are excluded, so they count toward neither the repair
                // count nor the cost.
                List<OemStockRepairing> ltRepairingAll = await _oemStockRepairingRepo.ReadOnly()
                    .Where(r => r.DeleteDatetime == null && ltStockIds.Contains(r.StockId)).ToListAsync();

                // The input objects themselves are filled and added, so the caller's list and the
                // returned list share the same items.
                foreach (ResultItem entity in entities)
                {
                    OemProductCategory category = ltCategoryAll.Where(o => o.Id == entity.CategoryId).FirstOrDefault();
                    if (category != null)
                    {
                        entity.CategoryName = category.Name;
                        entity.ParentCategoryId = category.ParentId;
                        OemProductCategory parentCategory = ltParentCategoryAll.Where(o => o.Id == category.ParentId).FirstOrDefault();
                        if (parentCategory != null)
                        {
                            entity.ParentCategoryName = parentCategory.Name;
                        }
                    }

                    // A null SeatWidthAttrId compares false here, so units without a seat width
                    // keep a null name.
                    if (entity.SeatWidthAttrId > 0)
                    {
                        // The attribute must be of the 座寬 type and also match the id. An id that
                        // belongs to another attribute type gives no name.
                        ProductAttributes seatWidthAttr = ltAttributesAll
                            .Where(o => o.EN_Type == (int)AttributesType.座寬
                                && o.Id == entity.SeatWidthAttrId).FirstOrDefault();
                        if (seatWidthAttr != null)
                        {
                            entity.SeatWidthAttrName = seatWidthAttr.Name;
                        }
                    }

                    // Totals are per unit. Two repairs costing 300 and 500 give RepairingCount 2
                    // and RepairingCost 800; a unit with no repairs gets 0 and 0.
                    var repairings = ltRepairingAll.Where(o => o.StockId == entity.StockId);
                    entity.RepairingCount = repairings.Count();
                    entity.RepairingCost = repairings.Sum(o => o.Cost);

                    ltRes.Add(entity);
                }
            }
            return ltRes;
        }
    }
}
