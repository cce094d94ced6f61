/*
 * Builds a full read-only view of one order for the admin API. It covers the main order record,
 * its delivery and invoice data, and each top-level detail line with its seat-width name, recovery
 * flag, shipped stock items and grouped sub-items. It also adds the order's other charges, creator
 * and modifier names, the original shipping method and an all-packages-received flag. Details,
 * stock links, stocks and products are loaded into lists first, and the per-detail loop then
 * filters those lists in memory.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ZendeVio.Core.Entities;
using static ZendeVio.Core.Models.Order;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using static ZendeVio.Core.Helpers.OrderHelper;
using OrderDetail = ZendeVio.Core.Models.OrderDetail;
using OrderMain = ZendeVio.Core.Models.OrderMain;
using OrderOther = ZendeVio.Core.Models.OrderOther;

namespace ZendeVio.Admin.WebApi
{
    public partial class OrderController : BaseApiController
    {
        /// <summary>
        /// Returns null when CheckAndGetOrderMain yields no entity. Otherwise it fills an
        /// OrderMain.FullItem by copying matching properties from the entity through
        /// ConvertHelper.Reflection, then adds the related data loaded below.
        /// </summary>
        [HttpGet]
        public async Task<OrderMain.FullItem?> GetFullOrderMain(long id)
        {
            var entity = await _orderService.CheckAndGetOrderMain(id);
            if (entity != null)
            {
                var result = new OrderMain.FullItem();
                ConvertHelper.Reflection(result, entity);

                result.Delivery = await _orderService.GetDeliveryObj(entity.Id, Core.Enums.OrderAddress.Type.出貨);
                result.Invoice = await _orderService.GetInvoiceObj(entity);

                var ltAttrAll = await _productService.GetProductAttributes();

                var ltDetailAll = await _orderDetailRepo.ReadOnly().Where(r => r.OrderId == id && r.DeleteDatetime == null).ToListAsync();
                // Stock links are matched on either a detail's own Id or its OriginalId, so links
                // attached to the line a detail came from are also picked up. For example, detail
                // 12 with OriginalId 5 collects links whose OrderDetailId is 12 or 5.
                var ltDetailStocksAll = await _orderDetailStockRepo.ReadOnly().Where(r => r.DeleteDatetime == null && (ltDetailAll.Select(o => o.Id).ToList().Contains(r.OrderDetailId) || ltDetailAll.Select(o => o.OriginalId).ToList().Contains(r.OrderDetailId))).ToListAsync();
                var ltStockAll = await _stockService.GetStockByIds(ltDetailStocksAll.Select(o => o.StockId).ToList());
                var ltProducAll = await _productService.GetList(ltDetailAll.Select(o => o.ProductId).ToList());

                var store = await _storeService.GetStoreWithMarket(result.OwnerStoreId);

                bool isCodConsumableFee = false;
                bool isCodFreight = false;
                // The COD flags are read from the store only when the order has a positive owner
                // store, the store was found and EN_Source is 200; in every other case both flags
                // stay false.
                if (result.OwnerStoreId > 0 && store != null && result.EN_Source == 200)
                {
                    isCodConsumableFee = store.Is_CodConsumableFee == 1;
                    isCodFreight = store.Is_CodFreight == 1;
                }

                result.Details = new OrderMain.DetailCharge
                {
                    List = new List<OrderDetail.DetailItem>(),
                    IsCodConsumableFee = isCodConsumableFee,
                    IsCodFreight = isCodFreight
                };

                // Only details with ParentProductId -1 become top-level lines, sorted by start
                // date, then end date, then product name. The other detail rows reach the result
                // only through the sub-detail groupings built near the end of this loop.
                foreach (var detailObj in ltDetailAll.Where(o => o.ParentProductId == -1).OrderBy(o => o.StartDate).ThenBy(o => o.EndDate).ThenBy(o => o.ProductName).ToList())
                {
                    var detail = new OrderDetail.DetailItem();
                    ConvertHelper.Reflection(detail, detailObj);

                    // 座位寬度
                    if (detail.SeatWidthAttrId > 0)
                    {
                        // The attribute must be of the seat-width type and have this id; when none
                        // matches, SeatWidthAttrName keeps whatever the reflection copy set.
                        var seatWidthAttr = ltAttrAll.FirstOrDefault(o => o.EN_Type == (int)Core.Enums.ProductAttributes.Type.座寬 && o.Id == detail.SeatWidthAttrId);
                        if (seatWidthAttr != null)
                        {
                            detail.SeatWidthAttrName = seatWidthAttr.Name;
                        }
                    }

                    // 回收
                    if (ltProducAll != null && ltProducAll.Count > 0)
                    {
                        var productObj = ltProducAll.FirstOrDefault(o => o.Id == detail.ProductId);
                        if (productObj != null)
                        {
                            detail.EN_Recovery = productObj.EN_Recovery;
                        }
                    }

                    // 實際出貨品項
                    detail.Stocks = new List<OrderDetail.DetailStock>();
                    // When no stock was found, Stocks stays an empty list rather than null.
                    if (ltStockAll != null && ltStockAll.Count > 0)
                    {
                        var ltShipStocks = ltDetailStocksAll.Where(o => o.OrderDetailId == detailObj.Id || o.OrderDetailId == detailObj.OriginalId).ToList();
                        // A stock's status is copied only when its own OrderDetailId is this
                        // detail or its original. A stock reached through a link but now tied to
                        // another detail reports status 0. The resulting items are sorted by
                        // PropertyNo.
                        detail.Stocks = ltStockAll.Where(s => ltShipStocks.Select(o => o.StockId).Contains(s.Id))
                                            .Select(
                                                s => new OrderDetail.DetailStock
                                                {
                                                    StockId = s.Id,
                                                    PropertyNo = s.PropertyNo,
                                                    EN_BuyType = detailObj.EN_BuyType,
                                                    Status = (s.OrderDetailId == detailObj.Id || s.OrderDetailId == detailObj.OriginalId) ? s.Status : (short)0
                                                })
                                            .OrderBy(o => o.PropertyNo).ToList();
                    }

                    // One SubDetail holder carries the shared lists and serves all four buy-type
                    // groupings for this line.
                    var dic = new TransformTo.SubDetail() { mainDetailItem = detailObj, ltDetailAll = ltDetailAll, ltDetailStocksAll = ltDetailStocksAll, ltStockAll = ltStockAll, ltProducAll = ltProducAll };
                    detail.ltGifts = dic.ltSubDetails(Core.Enums.OrderDetail.BuyType.贈送_耗材);                // 贈品
                    detail.ltBundles = dic.ltSubDetails(Core.Enums.OrderDetail.BuyType.租借_組合品);            // 綑綁
                    detail.ltSupplies = dic.ltSubDetails(Core.Enums.OrderDetail.BuyType.加租_配件耗材);           // 配件
                    detail.ltAdditions = dic.ltSubDetails(Core.Enums.OrderDetail.BuyType.加購);        // 附加服務

                    result.Details.List.Add(detail);
                }

                var ltOthers = await _orderOtherRepo.ReadOnly().Where(r => r.OrderId == id && r.DeleteDatetime == null).OrderBy(o => o.Id).ToListAsync();
                result.Others = new OrderMain.OtherCharge { List = new List<OrderOther.OtherItem>() };
                foreach (var otherObj in ltOthers)
                {
                    var other = new OrderOther.OtherItem();
                    ConvertHelper.Reflection(other, otherObj);

                    // A delivery is fetched only for other charges that reference an address id
                    // above zero.
                    if (otherObj.OrderAddressId > 0)
                    {
                        other.Delivery = await _orderService.GetDeliveryObj(otherObj.OrderAddressId);
                    }

                    result.Others.List.Add(other);
                }

                // These repeat the flags already set on Details, so they also appear at the order
                // level.
                result.IsCodConsumableFee = isCodConsumableFee;
                result.IsCodFreight = isCodFreight;

                result.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
                result.ModifierName = await _adminService.GetMemberName(entity.ModifierId);
                // Defaults to this order's own shipping method. When OriginalId is positive, it is
                // replaced by the method of the order that GetMasterOrderMain returns for the same
                // order number, if one is found.
                result.EN_OriginalShippingMethod = entity.EN_ShippingMethod;
                if (entity.OriginalId > 0)
                {
                    var orderMainObj = await _orderService.GetMasterOrderMain(entity.OrderNum);
                    if (orderMainObj != null)
                    {
                        result.EN_OriginalShippingMethod = orderMainObj.EN_ShippingMethod;
                    }
                }

                // 判斷訂單是否全部的包裏都有到貨，有一個未到貨就是 false
                var ltPackingMain = await _packingMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null
                                                                            && r.OrderMainId == entity.Id
                                                                            && r.EN_Type == (int)Core.Enums.Packing.Type.租賃
                                                                            && r.EN_Status != (int)Core.Enums.Packing.Status.確認出貨中止
                                                                            ).ToListAsync();
                // Only rental packings that are not in the halted-shipment status count. The Count
                // check makes the flag false when there are none, since All on an empty list would
                // return true.
                result.AllPackingReceived = ltPackingMain.Count > 0 && ltPackingMain.All(p => p.ReceivedDate.HasValue);

                return result;
            }

            return null;
        }
    }
}
