/*
 * Order endpoints for reading one order and for the images attached to it. GetOrder builds a view
 * of one order with priced, stock-checked detail lines. The other calls upload, list and delete
 * receipt and contract images and flag a receipt as returned. Every order lookup goes through
 * QueryOrderMainQueryWithUser, so callers only reach orders that query lets them see, and a miss
 * raises NotFound. GetOrder fetches lines, related products, rentable stock and reserved lines in
 * batches up front, then hands each line to StockUtil for availability and relation lists. Receipt
 * calls accept an order id or its negation, which is the form the renewal flow later moves onto a
 * renewal order.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.OrderAddress;
using static ZendeVio.Core.Enums.ProductAttributes;
using static ZendeVio.Core.Enums.ProductRelation;
using ZendeVio.Core.Helpers;
using static ZendeVio.Core.Helpers.ProductHelper;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using static ZendeVio.Core.Models.Order;
using static ZendeVio.Core.Models.ProductAttributes;
using static ZendeVio.Core.Models.ProductRelation;
using static ZendeVio.Web.Models.OrderDetail;
using static ZendeVio.Web.Models.OrderMain;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using User = ZendeVio.Core.Models.User;

namespace ZendeVio.Web.WebApi
{
    /// <summary>
    /// 公司營運-訂單設定WebApi
    /// </summary>
    public partial class OrderController : BaseApiController
    {
        /// <summary>
        /// Only 通路 users get an order back. For any other caller, including one that fails to
        /// resolve, the method returns null instead of raising an error.
        /// </summary>
        [HttpGet]
        public async Task<dynamic> GetOrder([FromQuery] long id)
        {
            User? userObj = await CheckAndGetUser();
            if (userObj != null && userObj.enType == Core.Enums.User.Type.通路)
            {
                // Because the lookup uses the user-scoped query, an order outside the caller's
                // reach looks exactly like a missing one.
                var entity = await (await QueryOrderMainQueryWithUser()).FirstOrDefaultAsync(x => x.Id == id);
                if (entity == null) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

                var orderObj = new ZendeVio.Web.Models.OrderMain.Item();
                // Reflection copies the matching properties from the entity. Every assignment
                // after this overrides a copied value.
                ConvertHelper.Reflection(orderObj, entity);

                orderObj.Delivery = await _orderService.GetDeliveryObj(entity.Id, ZendeVio.Core.Enums.OrderAddress.Type.出貨);
                // The COD flags come from the user, not from the stored order, and are repeated on
                // both the order and its Details wrapper.
                orderObj.IsCodConsumableFee = userObj.isCodConsumableFee;
                orderObj.IsCodFreight = userObj.isCodFreight;
                orderObj.BedFreightTypeId = await _sysConfigService.GetBedFreightTypeId();
                orderObj.Details = new Models.OrderMain.DetailItemCharge()
                {
                    List = new List<ZendeVio.Web.Models.OrderDetail.Item>(),
                    IsCodConsumableFee = userObj.isCodConsumableFee,
                    IsCodFreight = userObj.isCodFreight
                };

                var ltDetailAll = await _orderService.GetOrderDetails(id);
                if (ltDetailAll != null && ltDetailAll.Count() > 0)
                {
                    var storeId = userObj.StoreId;
                    // The id list starts as the distinct products on the lines. It then gains the
                    // related products, so prices, stock and reservations for both are fetched in
                    // one call each.
                    var productMainIds = ltDetailAll.Select(o => o.ProductId).Distinct().ToList();
                    var ltRelationAll = await _productService.GetProductRelationList(productMainIds, storeId);
                    if (ltRelationAll != null && ltRelationAll.Count() > 0)
                    {
                        productMainIds.AddRange(ltRelationAll.Select(o => o.ProductId).ToList());
                    }
                    // Relations can point at products already on the order, so the list is made
                    // distinct again before the batch lookups.
                    productMainIds = productMainIds.Distinct().ToList();
                    var ltProductAll = await _productService.GetList(productMainIds, storeId);
                    // Only stock rows in status 可租用 count as available. Reserved lines are fetched
                    // with this order's id passed along.
                    var ltAvailablesStockAll = await _stockService.GetStocks(productMainIds, ZendeVio.Core.Enums.Stock.Status.可租用);
                    var ltExpectedDetailAll = await _orderService.GetReservedOrderDetails(productMainIds, entity.Id);
                    var wheelchairCateId = await _sysConfigService.GetCateId_Wheelchair();
                    var ltSeatWidthAttrAll = await _productService.GetltAttributes(ZendeVio.Core.Enums.ProductAttributes.Type.座寬);

                    // A store-display order widens the line filter below and replaces the
                    // StockUtil availability figure with a simple stock-minus-reserved count.
                    var isStoreDisplay = entity.EN_RentedFor == (int)Core.Enums.OrderMain.RentedFor.門市展示;
                    var dcParentProductCode = await OrderHelper.GetParentProductCodes(_productService, ltDetailAll);
                    var dcSeatWidthCm = await OrderHelper.GetSeatWidthCmMap(_productService);
                    // Only top-level lines are kept: those with no parent product (-1), or with a
                    // parent product but no parent line. Unless the order is for store display,
                    // only 租借_主產品 and 加租_配件耗材 lines are kept. The lines are sorted by status,
                    // dates, product family, buy type, code and seat width, with Id as the final
                    // tie-breaker so the order is stable.
                    foreach (var detail in ltDetailAll
                        .Where(o => o.ParentProductId == -1 || (o.ParentProductId > 0 && o.ParentOrderDetailId == -1))
                        .Where(o => isStoreDisplay || o.EN_BuyType == (int)Core.Enums.OrderDetail.BuyType.租借_主產品 || o.EN_BuyType == (int)Core.Enums.OrderDetail.BuyType.加租_配件耗材)
                        .OrderBy(o => o.EN_Status)
                        .ThenBy(o => o.StartDate)
                        .ThenBy(o => o.EndDate)
                        .ThenBy(o => OrderHelper.ProductFamilySortKey(o.ParentProductId, dcParentProductCode), StringComparer.InvariantCulture)
                        .ThenBy(o => o.EN_BuyType)
                        .ThenBy(o => o.ProductCode, StringComparer.InvariantCulture)
                        .ThenBy(o => OrderHelper.SeatWidthSortKey(o.SeatWidthAttrId, dcSeatWidthCm))
                        .ThenBy(o => o.Id)
                    )
                    {
                        var detailItem = new ZendeVio.Web.Models.OrderDetail.Item();
                        ConvertHelper.Reflection(detailItem, detail);
                        detailItem.IsCodConsumableFee = userObj.isCodConsumableFee;
                        // When no product matches, the line is still added below, carrying only
                        // the copied values, with no availability or relation lists.
                        if (ltProductAll != null && ltProductAll.Count() > 0)
                        {
                            var productMainObj = ltProductAll.Where(o => o.Id == detailItem.ProductId).FirstOrDefault();
                            if (productMainObj != null)
                            {
                                detailItem.EN_ProductType = productMainObj.EN_ProductType;
                                detailItem.ProductCode = productMainObj.ProductCode;
                                detailItem.WeeklyCharge = productMainObj.WeeklyCharge;
                                detailItem.MonthlyCharge = productMainObj.MonthlyCharge;
                                // UpdateOrder saves these as the line's cost; as in Create, only rented items carry the store's cost.
                                if (detail.EN_BuyType == (int)Core.Enums.OrderDetail.BuyType.租借_主產品)
                                {
                                    detailItem.WeeklyCost = productMainObj.WeeklyCost;
                                    detailItem.MonthlyCost = productMainObj.MonthlyCost;
                                }

                                // StockUtil receives the whole batch, not just this line, so it
                                // can work out availability and related items for this main
                                // product against all stock and reservations.
                                var stockUtilObj = new StockUtil.Item()
                                {
                                    MainProductId = productMainObj.Id,
                                    ProductType = (long)productMainObj.EN_ProductType,
                                    ltRelationAll = ltRelationAll,
                                    ltStockAll = ltAvailablesStockAll,
                                    ltReservedDetailAll = ltExpectedDetailAll,
                                    mainDetailItem = detail,
                                    ltOrderDetailAll = ltDetailAll,
                                    CategoryId = productMainObj.CategoryId,
                                    WheelchairCateId = wheelchairCateId,
                                    ltSeatWidthAttrAll = ltSeatWidthAttrAll
                                };
                                detailItem.AvailableQty = stockUtilObj.AvailableQty;
                                detailItem.ltRelationsGifts = stockUtilObj.GetltRelationItems(RelationType.贈品);
                                detailItem.ltRelationsSupplies = stockUtilObj.GetltRelationItems(RelationType.耗材);
                                detailItem.ltRelationsAdditions = stockUtilObj.GetltRelationItems(RelationType.加購);
                                detailItem.ltRelationsBundles = stockUtilObj.GetltRelationItems(RelationType.組合品);
                                detailItem.ltSeatWidthAttrs = stockUtilObj.GetltSeatWidthAttrs();
                                // When seat-width options exist, AvailableQty becomes the smallest
                                // positive per-width quantity. For example, widths with 3, 0 and 5
                                // give 3. If every width is 0, the StockUtil figure stays.
                                if (detailItem.ltSeatWidthAttrs != null && detailItem.ltSeatWidthAttrs.Count > 0)
                                {
                                    if (detailItem.ltSeatWidthAttrs.Where(o => o.AvailableQty > 0).Count() > 0)
                                    {
                                        detailItem.AvailableQty = detailItem.ltSeatWidthAttrs.Where(o => o.AvailableQty > 0).Min(o => o.AvailableQty);
                                    }
                                }

                                // Store-display lines count rentable stock rows for the product,
                                // matching seat width only when the line has a positive
                                // SeatWidthAttrId. They subtract the summed Qty of reserved lines
                                // and floor the result at 0. For example, 4 stock rows against
                                // reserved Qty 6 give 0, not -2.
                                if (isStoreDisplay)
                                {
                                    var totalAvailable = ltAvailablesStockAll?.Count(s => s.ProductId == detailItem.ProductId && (detailItem.SeatWidthAttrId == null || detailItem.SeatWidthAttrId <= 0 || s.SeatWidthAttrId == detailItem.SeatWidthAttrId)) ?? 0;
                                    var reserved = ltExpectedDetailAll?.Where(o => o.ProductId == detailItem.ProductId && (detailItem.SeatWidthAttrId == null || detailItem.SeatWidthAttrId <= 0 || o.SeatWidthAttrId == detailItem.SeatWidthAttrId)).Sum(o => o.Qty) ?? 0;
                                    detailItem.AvailableQty = Math.Max(0, totalAvailable - reserved);
                                }
                            }
                        }
                        orderObj.Details.List.Add(detailItem);
                    }
                }
                return orderObj;
            }
            return null;
        }

        /// <summary>
        /// Saves an uploaded image as a JPEG. For type receipt or contract it also records the file
        /// against the order. Any other type only saves the file and returns its name.
        /// </summary>
        [HttpPost]
        public async Task<dynamic> UploadImage()
        {
            // The returned user is not kept. The audit id written below is read from _user
            // instead.
            await CheckAndGetUser();

            var orderId = Request.Form["orderId"].ToString();
            var type = Request.Form["type"].ToString();
            if (type == "receipt" || type == "contract")
            {
                // long.Parse throws on a missing or non-numeric orderId, before any file is
                // written. The match accepts Id or -Id, so a negated order id resolves to the same
                // order.
                var orderIdValue = long.Parse(orderId);
                var orderObj = await (await QueryOrderMainQueryWithUser()).FirstOrDefaultAsync(o => o.Id == orderIdValue || -o.Id == orderIdValue);
                if (orderObj == null) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }
            // The file is saved before any row is written. For receipt and contract it runs only
            // after the order check has passed.
            string filename = (string)FileHelper._UploadImageAsJpg(null, null, 90, Request, _uploadDirectory);

            if (type == "receipt")
            {
                // OrderId keeps the sign the client sent. A receipt stored under the negated id is
                // the one Renew later moves onto the renewal order. The audit id is the negated
                // user id.
                OrderReceipt obj = new OrderReceipt()
                {
                    OrderId = long.Parse(orderId),
                    ImgSrc = filename,
                };
                await _orderReceiptRepo.AddAsync(obj, -(_user.Id.Value));
            }
            else if (type == "contract")
            {
                OrderContract obj = new OrderContract()
                {
                    OrderId = long.Parse(orderId),
                    ImgSrc = filename,
                };
                await _orderContractRepo.AddAsync(obj, -(_user.Id.Value));
            }
            // Returns the stored file name that FileHelper produced.
            return filename;
        }

        /// <summary>
        /// Access is checked first with the id as given and then with the id negated. Receipts are
        /// listed whose OrderId equals the id exactly as given, newest first, skipping soft-deleted
        /// rows.
        /// </summary>
        [HttpGet]
        public async Task<dynamic> GetReceiptList([FromQuery] long id)
        {
            var orderObj = await (await QueryOrderMainQueryWithUser()).FirstOrDefaultAsync(o => o.Id == id);
            if (orderObj == null)
            {
                orderObj = await (await QueryOrderMainQueryWithUser()).FirstOrDefaultAsync(o => -o.Id == id);
                if (orderObj == null)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                }
            }

            // No paging: every live receipt row for that exact OrderId is returned.
            var orderReceipts = await _orderReceiptRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && r.OrderId == id)
                .OrderByDescending(x => x.CreateDatetime)
                .ToListAsync();

            return orderReceipts;
        }

        /// <summary>
        /// Unlike the receipt list, only a direct match on the order id grants access.
        /// </summary>
        [HttpGet]
        public async Task<dynamic> GetContractList([FromQuery] long id)
        {
            var orderObj = await (await QueryOrderMainQueryWithUser()).FirstOrDefaultAsync(x => x.Id == id);
            if (orderObj == null) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            var orderContract = await _orderContractRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && r.OrderId == id)
                .OrderByDescending(x => x.CreateDatetime)
                .ToListAsync();

            return orderContract;
        }

        /// <summary>
        /// Finds the live receipt first, then requires that the caller can see its order under
        /// either sign of the id.
        /// </summary>
        [HttpDelete]
        public async Task<IActionResult> DeleteReceipt([FromQuery] long id)
        {
            var entity = await _orderReceiptRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (entity == null) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            var orderObj = await (await QueryOrderMainQueryWithUser()).FirstOrDefaultAsync(o => o.Id == entity.OrderId);
            if (orderObj == null)
            {
                orderObj = await (await QueryOrderMainQueryWithUser()).FirstOrDefaultAsync(o => -o.Id == entity.OrderId);
                if (orderObj == null)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                }
            }

            // The row is soft-deleted by MarkDeleteAsync with the negated user id, not removed, so
            // a second call finds nothing and raises NotFound.
            await _orderReceiptRepo.MarkDeleteAsync(entity, -(_user.Id.Value));
            return Ok();
        }

        /// <summary>
        /// 收據已回傳-變更訂單付款狀態
        /// </summary>
        [HttpPatch]
        public async Task<dynamic> ReceiptReply([FromQuery] long id)
        {
            var userObj = await CheckAndGetUser();
            if (userObj != null)
            {
                // Access is checked inline here. 直客 and 通路轉介 users must own the order through
                // UserId, and 通路 users must share its OwnerStoreId. Soft-deleted orders are
                // excluded.
                var entity = await _orderMainRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null
                && ((userObj.enType == Core.Enums.User.Type.直客 && r.UserId == userObj.Id) || (userObj.enType == Core.Enums.User.Type.通路轉介 && r.UserId == userObj.Id) || (userObj.enType == Core.Enums.User.Type.通路 && r.OwnerStoreId == userObj.StoreId)));
                if (entity == null) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                // Payment status always moves to 待確認 and is stamped with local time. The order
                // status changes only from 待付款 to 待確認; other statuses are left as they are.
                entity.EN_PaymentStatus = (int)Core.Enums.OrderMain.PaymentStatus.待確認;
                entity.PaymentDatetime = DateTime.Now;
                if (entity.EN_Status == (int)Core.Enums.OrderMain.Status.待付款)
                {
                    entity.EN_Status = (int)Core.Enums.OrderMain.Status.待確認;
                }
                // The audit id is passed as the positive user id here, unlike the negated ids used
                // by the upload and delete calls.
                await _orderMainRepo.UpdateAsync(entity, _user.Id.Value);
            }
            // Ok is returned even when no user resolved and nothing was changed.
            return Ok();
        }
    }
}
