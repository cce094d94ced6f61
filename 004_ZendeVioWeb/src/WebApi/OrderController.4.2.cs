/*
 * Serves the order API for the signed-in user: order detail, receipt and contract images, payment
 * confirmation and the order lists. Most endpoints find the order through
 * QueryOrderMainQueryWithUser and throw a 404 CustomException when nothing matches. GetOrder loads
 * products, relations, stock and reserved details in one batch, then passes them to StockUtil for
 * each top-level line to work out quantities and related items. The image endpoints store the file
 * first and then add an OrderReceipt or OrderContract row for the order. The list endpoints either
 * assemble full orders themselves or take them from GetOrderListWithType, and all finish through
 * OrderItemsForListType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Middlewares;
using ZendeVio.Web.Models.OrderMain;
using ZendeVio.Web.Services.Order;
using System.Threading.Tasks;
using ZendeVio.Core.Helpers;
using Velvevio;
using Su.Wraper.Stripe;
using Microsoft.EntityFrameworkCore;
using Su.Wraper.Ecpay.AllInOne;
using ZendeVio.Web.Helpers.Order;
using System.Dynamic;
using ZendeVio.Core.Models;
using ZendeVio.Core.Extensions;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Enums.Stock;
using ZendeVio.Core.Enums.Product;
using ZendeVio.Core.Enums.StoreOrder;
using ZendeVio.Core.Helpers.ProductHelper;
using ZendeVio.Core.Enums.ProductRelation;
using ZendeVio.Core.Enums.Order;

namespace ZendeVio.Web.WebApi
{
    public partial class OrderController : BaseApiController
    {
        /// <summary>
        /// 訂單詳情
        /// </summary>
        [HttpGet]
        public async Task<object> GetOrder([FromQuery] long id){
            // When CheckAndGetUser yields no user, the whole body is skipped and the endpoint
            // returns null rather than an order.
            User userObj = await CheckAndGetUser();
            if (userObj != null)
            {
                // The order is searched only within the query from QueryOrderMainQueryWithUser, so
                // an id that query excludes ends in the same 404 as an id that does not exist.
                var mainEntityQuery = await QueryOrderMainQueryWithUser();
                var entity = await mainEntityQuery.FirstOrDefaultAsync(x => x.Id == id);
                if (entity == null)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum._404);
                }
                var orderObj = new Item();
                // Delivery, the COD flags and BedFreightTypeId are assigned after the reflection
                // copy, so they hold these values whatever the copy set.
                ZendeVio.Core.Helpers.ConvertHelper.Reflection<Item, OrderMain>(orderObj, entity);
                orderObj.Delivery = await _orderService.GetDeliveryObj(entity.Id);
                // 若消耗品與運費配合改成代收方式，而該用戶為消耗品與運費的負責人，回傳此屬性為true供前台顯示
                orderObj.IsCodConsumableFee = userObj.isCodConsumableFee;
                orderObj.IsCodFreight = userObj.isCodFreight;
                orderObj.BedFreightTypeId = await _sysConfigService.GetBedFreightTypeId();

                // Details is created before any lines are loaded, so an order with no detail rows
                // still returns an empty List rather than null.
                orderObj.Details = new()
                {
                    List = new List<ZendeVio.Web.Models.OrderDetail.Item>(),
                    IsCodConsumableFee = userObj.isCodConsumableFee,
                    IsCodFreight = userObj.isCodFreight
                };
                var ltDetailAll = await _orderService.GetOrderDetails(id);
                if (ltDetailAll != null && ltDetailAll.Count > 0)
                {
                    // The user's StoreId scopes every relation, product and stock lookup below.
                    long storeId = userObj.StoreId;
                    var productMainIds = ltDetailAll.Select(o=>o.ProductId).Distinct().ToList();

                    #region 取得verify裡所有商品的關聯商品 - Start
                    var ltRelationAll = await _productService.GetProductRelationList(productMainIds, storeId);
                    if (ltRelationAll != null && ltRelationAll.Count > 0)
                    {
                        // Related product ids are appended so that their products, stock and
                        // reserved details come back in the same batch calls, with no per-line
                        // queries later.
                        productMainIds.AddRange(ltRelationAll.Select(o=>o.ProductId).ToList());
                    }
                    // Removes repeats from the merge; for example, ordered [5,7] plus related
                    // [7,9] gives [5,7,9].
                    productMainIds = productMainIds.Distinct().ToList();

                    var ltProductAll = await _productService.GetList(productMainIds, storeId);
                    // Only stock rows with the InStock status for this store are loaded, so any
                    // other status never counts toward availability.
                    var ltAvailablesStockAll = await _stockService.GetStocks(productMainIds, ZendeVio.Core.Enums.Stock.Status.InStock, storeId);
                    // The current order's Id is passed alongside the product ids when reserved
                    // details are fetched.
                    var ltExpectedDetailAll = await _orderService.GetReservedOrderDetails(productMainIds, entity.Id);
                    var storeStocks = await _stockService.GetStoreStocks(storeId);
                    // 提早計算CateId
                    long wheelchairCateId = await _sysConfigService.GetCateId_Wheelchair();
                    var ltSeatWidthAttrAll = await _productService.GetltAttributes(ZendeVio.Core.Enums.ProductAttributes.Type.SeatWidth);

                    // 引入 StockUtil
                    foreach (var mainDetailItem in ltDetailAll.Where(o => o.ParentProductId == -1).OrderBy(o => o.StartDate).ThenBy(o => o.EndDate).ThenBy(o => o.ProductName).ToList())
                    {
                        var detailItem = new ZendeVio.Web.Models.OrderDetail.Item();
                        ConvertHelper.Reflection(detailItem, mainDetailItem);
                        detailItem.IsCodConsumableFee = userObj.isCodConsumableFee;
                        // A line whose product is missing from ltProductAll is still added,
                        // carrying only the copied detail fields with no stock or relation data.
                        if (ltProductAll != null && ltProductAll.Count > 0)
                        {
                            var ltProduct = ltProductAll.Where(o => o.Id == detailItem.ProductId).FirstOrDefault();
                            if (ltProduct != null)
                            {
                                detailItem.EN_ProductType = ltProduct.EN_ProductType;
                                detailItem.ProductCode = ltProduct.ProductCode;
                                detailItem.WeeklyCharge = ltProduct.WeeklyCharge;
                                detailItem.MonthlyCharge = ltProduct.MonthlyCharge;

                                // StockUtil works only from the preloaded lists plus this one
                                // line, so AvailableQty and the relation lists below cost no
                                // further database calls.
                                var stockUtil = new StockUtil.Item()
                                {
                                    MainProductId = ltProduct.Id,
                                    ProductType = (long)ltProduct.EN_ProductType,
                                    ltRelationAll = ltRelationAll,
                                    ltStockAll = ltAvailablesStockAll,
                                    ltReservedDetailAll = ltExpectedDetailAll,
                                    mainDetailItem = mainDetailItem,
                                    ltOrderDetailAll = ltDetailAll,
                                    CategoryId = ltProduct.CategoryId,
                                    WheelchairCateId = wheelchairCateId,
                                    ltSeatWidthAttrAll = ltSeatWidthAttrAll
                                };
                                detailItem.AvailableQty = stockUtil.AvailableQty;
                                detailItem.ltRelationsGifts = stockUtil.GetltRelationItems(RelationType.Gift);
                                detailItem.ltRelationsSupplies = stockUtil.GetltRelationItems(RelationType.Supply);
                                detailItem.ltRelationsAdditions = stockUtil.GetltRelationItems(RelationType.Addition);
                                detailItem.ltRelationsBundles = stockUtil.GetltRelationItems(RelationType.Bundle);
                                detailItem.ltSeatWidthAttrs = stockUtil.GetltSeatWidthAttrs();
                                if (detailItem.ltSeatWidthAttrs != null && detailItem.ltSeatWidthAttrs.Count > 0)
                                {
                                    // With seat-width options present, AvailableQty becomes the
                                    // smallest positive per-width quantity. Widths with 3, 0 and 2
                                    // give 2. If every width is 0, DefaultIfEmpty supplies 0, so
                                    // the result is 0.
                                    detailItem.AvailableQty = detailItem.ltSeatWidthAttrs.Where(o => o.AvailableQty > 0).Select(o => o.AvailableQty).DefaultIfEmpty().Min();
                                }
                            }
                        }
                        orderObj.Details.List.Add(detailItem);
                    }
                    #endregion 取得verify裡所有商品的關聯商品 - End
                }
                return orderObj;
            }
            return null;
        }

        /// <summary>
        /// 上傳圖片
        /// </summary>
        [HttpPost]
        public async Task<object> UploadImage(){
            // The returned user is not kept; the record writes below read _user instead.
            await CheckAndGetUser();
            var orderId = Request.Form["orderId"].ToString();
            var type = Request.Form["type"].ToString();
            // The order check runs only for "receipt" and "contract". Any other type skips it,
            // stores the image and returns its name without adding a record.
            if (type == "receipt" || type == "contract")
            {
                // A non-numeric orderId makes long.Parse throw before any file is written.
                long targetOrderId = long.Parse(orderId);
                var queryObj = await QueryOrderMainQueryWithUser();
                var mainEntity = await queryObj.FirstOrDefaultAsync(o => o.Id == targetOrderId);
                // Only receipts fall back to an order whose negated Id equals the given value, so
                // orderId "-42" finds order 42. Contracts need a direct match.
                if (mainEntity == null && type == "receipt")
                {
                    var queryMockObj = await QueryOrderMainQueryWithUser();
                    mainEntity = await queryMockObj.FirstOrDefaultAsync(o => -o.Id == targetOrderId);
                }
                if (mainEntity == null)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum._404);
                }
            }
            // The image is stored under _uploadDirectory for every type, and the returned name is
            // both saved on the record and sent back to the caller.
            string filename = FileHelper._UploadImage(null,null,90, Request, _uploadDirectory);
            if( type == "receipt"){
                #region 新增 OrderReceipt
                var orderReceiptObj = new OrderReceipt()
                {
                    OrderId = long.Parse(orderId),
                    ImgSrc = filename
                };
                // OrderId is the raw form value, so a receipt matched through the negated fallback
                // is stored under the negative id, which is the value GetReceiptList filters by.
                await _orderReceiptRepo.AddAsync(orderReceiptObj, -_user.Id.Value);
                #endregion
            }else if(type == "contract"){
                #region 新增 OrderContract
                var orderContractObj = new OrderContract()
                {
                    OrderId = long.Parse(orderId),
                    ImgSrc = filename
                };
                await _orderContractRepo.AddAsync(orderContractObj, -_user.Id.Value);
                #endregion
            }
            return filename;
        }

        /// <summary>
        /// 收據圖片列表
        /// </summary>
        [HttpGet]
        public async Task<object> GetReceiptList([FromQuery] long id)
        {
            // Uses the same two-step lookup as the upload: a direct Id match first, then a
            // negated-Id match before giving up with 404.
            var queryObj = await QueryOrderMainQueryWithUser();
            var mainEntity = await queryObj.FirstOrDefaultAsync(o => o.Id == id);
            if (mainEntity == null)
            {
                var queryMockObj = await QueryOrderMainQueryWithUser();
                mainEntity = await queryMockObj.FirstOrDefaultAsync(o => -o.Id == id);
                if (mainEntity == null)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum._404);
                }
            }
            // Filters on the id exactly as passed. Soft-deleted receipts (DeleteDatetime set) are
            // left out, and the newest come first.
            var result = await _orderReceiptRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.OrderId == id)
                        .OrderByDescending(x => x.CreateDatetime).ToListAsync();
            return result;
        }

        /// <summary>
        /// 合約圖片列表
        /// </summary>
        [HttpGet]
        public async Task<object> GetContractList([FromQuery] long id)
        {
            // Unlike receipts there is no negated-Id fallback, so only a direct match on an order
            // in the user query passes.
            var queryObj = await QueryOrderMainQueryWithUser();
            var mainEntity = await queryObj.FirstOrDefaultAsync(x => x.Id == id);
            if (mainEntity == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum._404);
            }
            var result = await _orderContractRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.OrderId == id)
                        .OrderByDescending(x => x.CreateDatetime).ToListAsync();
            return result;
        }

        /// <summary>
        /// 刪除訂單的收據圖片
        /// </summary>
        [HttpDelete]
        public async Task<IActionResult> DeleteReceipt([FromQuery] long id)
        {
            // A receipt that is already soft-deleted is treated as missing, so deleting it twice
            // gives 404.
            var entity = await _orderReceiptRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (entity == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum._404);
            }
            // 檢查訂單是否有賣家
            var queryObj = await QueryOrderMainQueryWithUser();
            // Owner check on the receipt's order. The negated-Id fallback lets receipts stored
            // under a negative order id be removed too.
            var orderMainEntity = await queryObj.FirstOrDefaultAsync(o => o.Id == entity.OrderId);
            if (orderMainEntity == null)
            {
                var queryMockObj = await QueryOrderMainQueryWithUser();
                orderMainEntity = await queryMockObj.FirstOrDefaultAsync(o => -o.Id == entity.OrderId);
                if (orderMainEntity == null)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum._404);
                }
            }
            // Marks the row deleted instead of removing it; the list queries hide it through their
            // DeleteDatetime == null filter.
            await _orderReceiptRepo.MarkDeleteAsync(entity, -_user.Id.Value);
            return Ok();
        }

        /// <summary>
        /// 送出收據
        /// </summary>
        [HttpPatch]
        public async Task<object> ReceiptReply([FromQuery] long id)
        {
            var userObj = await CheckAndGetUser();
            if (userObj != null)
            {
                // Reads the repository directly with its own ownership rule: Store and Consultant
                // users must own the order through UserId, while Seller users match through
                // OwnerStoreId. Any other user type never matches and gets 404.
                var entity = await _orderMainRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null
                && (
                    userObj.enType == User.Type.Store && r.UserId == userObj.Id  || //是用戶訂單
                    userObj.enType == User.Type.Consultant && r.UserId == userObj.Id || //顧問訂單
                    userObj.enType == User.Type.Seller && r.OwnerStoreId == userObj.StoreId //賣家訂單
                ));
                if (entity == null)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum._404);
                }
                // Payment status and time are set on every call, and a repeat call moves
                // PaymentDatetime forward. The order status changes only from 200 to 210 and is
                // left alone otherwise.
                entity.EN_PaymentStatus = 200; // 收款狀態
                entity.PaymentDatetime = DateTime.Now;
                if (entity.EN_Status == 200) // 待處理
                {
                    entity.EN_Status = 210; // 改為備貨中
                }
                await _orderMainRepo.UpdateAsync(entity, _user.Id.Value);
            }

            // Returns Ok even when no user was found and nothing was updated.
            return Ok();
        }

        /// <summary>
        /// 待付款清單
        /// </summary>
        [HttpGet]
        public async Task<object> GetUnpaidList()
        {
            #region 主訂單
            var orderMainQuery = await QueryOrderMainQueryWithUser();
            // Keeps orders past status 100 whose payment status is still 100, which the inline
            // comment marks as awaiting payment.
            var tempMainQuery = orderMainQuery.Where(r => r.EN_Status > 100 && r.EN_PaymentStatus == 100);//待收款

            Debug.AppendLog($"\r\n=========================================================================== "+
                $"\r\n待付款: "+
                $"\r\n===========================================================================",true);
                
            // The orders are loaded into memory here because their ids feed the detail and address
            // Contains filters. No orders means empty detail and address results.
            var ltMainAll = await tempMainQuery.ToListAsync();

            #endregion

            #region 訂單明細，及訂單明細庫存
            // Only detail rows at status 200 or above that are not soft-deleted are kept, which
            // the inline comment marks as confirmed.
            var tempDetailQuery = _orderDetailRepo.ReadOnly()
                    .Where(r => r.DeleteDatetime == null && ltMainAll.Select(o => o.Id).Contains(r.OrderId)
                    && r.EN_Status >= 200);//已確認
            var ltDetailAll = await tempDetailQuery.ToListAsync();
            // Stays null when there are no detail rows, and is passed to TransformTo.FullOrderMain
            // as null in that case.
            List<VOrderDetailWithStock> ltDetailWithStockAll = null;
            if (ltDetailAll != null && ltDetailAll.Count > 0)
            {
                var detailIds = ltDetailAll.Select(x => x.Id).ToList();//訂明明細Id清單
                // Adds the ids of original detail rows, so stock links recorded against a line's
                // original also come back.
                detailIds.AddRange(ltDetailAll.Where(x => x.OriginalId > 0).Select(x => x.OriginalId).ToList());//合併原始訂單明細
                ltDetailWithStockAll = await _orderDetailWithStockRepo.ReadOnly().Where(r => detailIds.Contains(r.OrderDetailId)).ToListAsync();
            }
            #endregion

            #region 訂單地址
            var tempAddressQuery = _orderAddressRepo.ReadOnly()
                .Where(r => ltMainAll.Select(o => o.Id).Contains(r.OrderId) && r.DeleteDatetime == null);

            var ltAddressAll = await tempAddressQuery.ToListAsync();
            #endregion

            // Combines mains, details, detail stock and addresses into full orders before
            // OrderItemsForListType builds the response items.
            var result = TransformTo.FullOrderMain(ltMainAll, ltDetailAll, ltDetailWithStockAll, ltAddressAll);
            var onResult = await OrderItemsForListType(result);
            return onResult;
        }
    
        /// <summary>
        /// 租用中清單
        /// </summary>
        [HttpGet]
        public async Task<object> GetRentedList()
        {
            Debug.AppendLog($"\r\n=========================================================================== "+
                $"\r\n租用中: "+
                $"\r\n===========================================================================",true);
            
            // The Rented list type decides which of the user's orders are picked; the rows are
            // then turned into response items the same way as the other lists.
            var ltMainAll = await GetOrderListWithType(ZendeVio.Core.Enums.Order.ListType.Rented);
            
            var result = await OrderItemsForListType(ltMainAll);

            return result;
        }

        /// <summary>
        /// 即將結束租用
        /// </summary>
        [HttpGet]
        public async Task<object> GetExpiringList()
        {
            Debug.AppendLog($"\r\n=========================================================================== "+
                $"\r\n即將結束租用: "+
                $"\r\n===========================================================================",true);
            // Same flow as the rented list, but with the Expiring type; the logs record the count
            // before and after the items are built.
            var ltMainAll = await GetOrderListWithType(ZendeVio.Core.Enums.Order.ListType.Expiring);
            Debug.AppendLog($"ltMainAll: {ltMainAll.Count}", true);
            var result = await OrderItemsForListType(ltMainAll);
            Debug.AppendLog($"Result: {result.Count}", true);
            return result;
        }

         /// <summary>
        /// 可退租訂單
        /// </summary>
        [HttpGet]
        public async Task<object> GetReturnableList()
        {
            Debug.AppendLog($"\r\n=========================================================================== "+
                $"\r\n轉退租: "+
                $"\r\n===========================================================================",true);

            // The Returnable type picks the orders, and the shared OrderItemsForListType step
            // shapes the response.
            var ltMainAll = await GetOrderListWithType(ZendeVio.Core.Enums.Order.ListType.Returnable);
            
            var result = await OrderItemsForListType(ltMainAll);

            return result;
        }
    }
}
