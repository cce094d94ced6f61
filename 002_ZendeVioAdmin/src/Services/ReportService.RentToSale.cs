/*
 * Builds the rent-to-sale report query. Each live rent-to-sale record is joined to its stock unit
 * and that unit's product, and the record's payment, invoice and delivery fields are returned
 * beside the unit and product data. The query is only composed and logged here, ordered by product
 * code then property number. The caller decides paging and when the query runs.
 */
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.ReportService.RentToSale;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace ZendeVio.Admin.Services
{
    public partial class ReportService : IReportService
    {
        /// <summary>
        /// Rent-to-sale records joined with their stock unit and product, filtered like
        /// RepairHistoryQuery; GetRentToSaleList then fills the category and seat width names.
        /// </summary>
        public IOrderedQueryable<ResultItem> RentToSaleQuery(Query postBody)
        {
            // Ids of every live category under the chosen parent. The product filter reads this
            // list only when a parent category is given.
            List<long> cateIds = _categoryRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null
                    && (postBody.ParentCateId == null
                        || postBody.ParentCateId == -1
                        || r.ParentId == postBody.ParentCateId)).Select(r => r.Id).ToList();

            // Trimmed and lower-cased so the product search ignores case. A blank or null keyword
            // leaves it empty, which turns the search off.
            string keyword = "";
            if (postBody.Keyword != null && postBody.Keyword.Trim().Length > 0)
            {
                keyword = postBody.Keyword.Trim().ToLower();
            }

            // Only deleted records are excluded; nothing in the request body filters the
            // rent-to-sale records themselves.
            var rentToSales = _rentToSaleRepo.ReadOnly().Where(r => r.DeleteDatetime == null);
            // Uses the same unit filters as the repair-history report but without the status
            // filter, so units in any status appear.
            var stocks = _stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null
                        && (postBody.StockId == -1 || (r.Id == postBody.StockId))
                        && (postBody.PropertyNo == null || r.PropertyNo.ToLower().Contains(postBody.PropertyNo.Trim().ToLower()))
                        && (postBody.SeatWidthAttrs == null || postBody.SeatWidthAttrs.Count == 0 || (r.SeatWidthAttrId != null && postBody.SeatWidthAttrs.Contains((long)r.SeatWidthAttrId))));
            // No market filter is applied to products in this query.
            var products = _productMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null
                && (postBody.ParentCateId == null
                        || postBody.ParentCateId == -1
                        || cateIds.Contains(r.CategoryId))
                && (postBody.CategoryId == null
                        || postBody.CategoryId == -1
                        || r.CategoryId == postBody.CategoryId)
                && (keyword == ""
                        || r.ProductCode.ToLower().Contains(keyword)
                        || r.Name.ToLower().Contains(keyword)));
            // Both joins are inner, so a record appears only when its unit and its product both
            // pass their filters. A unit with two live rent-to-sale records appears twice.
            var result = from _rentToSale in rentToSales
                         join _stock in stocks on _rentToSale.StockId equals _stock.Id
                         join _product in products on _stock.ProductId equals _product.Id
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
                             ProductSort = _product.Sort,
                             EN_PayMethod = _rentToSale.EN_PayMethod,
                             EN_PaymentStatus = _rentToSale.EN_PaymentStatus,
                             PaymentDatetime = _rentToSale.PaymentDatetime,
                             Amount = _rentToSale.Amount,
                             EN_InvoiceType = _rentToSale.EN_InvoiceType,
                             InvoiceTaxNo = _rentToSale.InvoiceTaxNo,
                             InvoiceTitle = _rentToSale.InvoiceTitle,
                             EN_BillType = _rentToSale.EN_BillType,
                             Receiver = _rentToSale.Receiver,
                             Mobile = _rentToSale.Mobile,
                             ZipCode = _rentToSale.ZipCode,
                             County = _rentToSale.County,
                             City = _rentToSale.City,
                             Address = _rentToSale.Address,
                             MobileBarcode = _rentToSale.MobileBarcode
                         };

            // Ordering by product code, then property number, keeps the records of one unit next
            // to each other.
            var orderedResult = result.OrderBy(r => r.ProductCode).ThenBy(r => r.PropertyNo);
            // Logs the SQL text for debugging; this call does not run the query.
            Velvevio.Debug.AppendLog(orderedResult.ToQueryString(), false);
            Velvevio.Debug.AppendLog("\r\n", false);
            return orderedResult;
        }
    }
}
