/*
 * Builds the data a client needs to renew a rental order: the date the renewal would start and the
 * items that can be carried over. GetRenewOrder loads the order for the user id passed in and
 * refuses it if a renewal is already in progress. It moves the start date past the latest existing
 * renewal, keeps only lines that are picked up and not returned, and reprices them from long-term
 * rental rates when a wheelchair line exists. For each remaining line it computes a renewable
 * quantity through StockUtil, then appends the product's supplies and additions as extra items.
 */
using System.Collections.Generic;
using System.Text.Json;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Enums.OrderDetail;
using ZendeVio.Core.Enums.OrderLog;
using ZendeVio.Core.Enums.Stock;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Helpers.ProductHelper;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Interfaces.SingPass;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using ZendeVio.Web.Models.FamilyMember.ActionRequest;
using ZendeVio.Web.Models;
using ZendeVio.Web.Models.MyInfoAccount.Action;
using ZendeVio.Web.Models.MyInfoAccount.Output;
using ZendeVio.Web.Models.Order.ActionRequest;
using ZendeVio.Web.Models.Order.Output;
using ZendeVio.Web.Models.OrderContact.ActionRequest;
using ZendeVio.Web.Models.RenewOrder.ActionRequest;
using ZendeVio.Core.Entities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using RenewOrderMain = ZendeVio.Web.Models.RenewOrder.Main;

namespace ZendeVio.Web.WebApi
{
    public partial class OrderController : BaseApiController
    {
        /// <summary>
        /// Get renew order details
        /// </summary>
        [HttpGet]
        public async Task<RenewOrderMain> GetRenewOrder([FromQuery] long orderId)
        {
            // get request parameter
            var result = new RenewOrderMain();

            // get order from id
            var orderObj = await _orderService.GetOrder(orderId, _user?.Id, null);
            // A null order, whether it is missing or not returned for the user id passed in, stops
            // the request with DataNotFound.
            if (orderObj == null)
            {
                throw new CustomException(ApiStatus.ApiStatusEnum.DataNotFound);
            }

            // get order id list
            var orderIds = orderObj.OrderDetails.Select(o => o.OrderNo).ToList();

            // get start date
            bool isEarliest = false;
            // When both dates exist the earlier one wins; StartDate on the 10th and DueDate on the
            // 5th give the 5th. If either is missing, StartDate is used as is, even when it is
            // null.
            if (orderObj.StartDate != null && orderObj.DueDate != null)
            {
                isEarliest = orderObj.DueDate < orderObj.StartDate;
            }
            var startDate = isEarliest ? orderObj.DueDate : orderObj.StartDate;

            // get renewal request
            var itSInRenewal = await _orderService.IsInRenewal(orderObj.MerchantOrderNo);
            // The in-renewal check runs before any renewal data is read, so an order with a
            // pending renewal never reaches the quantity calculation.
            if (itSInRenewal)
            {
                throw new CustomException(ApiStatus.ApiStatusEnum.RenewOrderIsInRenewal);
            }
            result.RenewalList = await _orderService.GetOrderRenewal(null, false, false, orderIds);
            // Only the renewal with the latest ExpectedReturnDate is kept in the result, and the
            // new start is the day after it; a return date of 31 March gives 1 April.
            if (result.RenewalList != null && result.RenewalList.Any())
            {
                result.RenewalList = result.RenewalList?.OrderByDescending(o => o.ExpectedReturnDate).Take(1).ToList();

                // update start date to extend
                startDate = result.RenewalList?.FirstOrDefault() ?.ExpectedReturnDate.Value.AddDays(1);
            }
            // A start date that is still null here becomes DateTime's default and is sent as
            // 0001-01-01.
            result.StartDate = startDate.GetValueOrDefault().ToString("yyyy-MM-dd");

            // filter OrderDetails
            orderObj.OrderDetails = orderObj.OrderDetails.Where(x => x.PickUpQty > 0 && x.ReturnQty.HasValue == false).ToList();

            // get reserved order details
            var productMainIds = orderObj.OrderDetails.Select(o => o.ProductMainId).ToList();
            // Reservations, the wheelchair category id and the seat-width attributes are loaded
            // once and shared by every StockUtil built in the loop.
            var ltOrderReservedDetails = await _orderService.GetReservedOrderDetails(productMainIds);
            var wheelchairCateId = await _sysConfigService.GetCateId_Wheelchair();
            var ltSeatWidthAttrAll = await _productService.GetltAttributes(ZendeVio.Core.Enums.ProductAttributes.Type.SeatWidth);

            // from last month order detail get the monthly charge
            if (orderObj.OrderDetails.Any(x => x.EN_Type == (int)ZendeVio.Core.Enums.OrderDetail.ProductType.Wheelchair))
            {
                // The wheelchair line with the highest CycleNo is treated as the latest month, and
                // the long-term rental rates are looked up from it.
                var lastMonthDetail = orderObj.OrderDetails.OrderByDescending(x => x.CycleNo).FirstOrDefault(x => x.EN_Type == (int)ZendeVio.Core.Enums.OrderDetail.ProductType.Wheelchair);
                var longTermRentals = await _orderService.GetLongTermRental(lastMonthDetail, orderObj);
                if (longTermRentals.Count > 0 && longTermRentals != null)
                {
                    // Each remaining detail, not only wheelchairs, takes the Price of the
                    // highest-cycle rate with the same ProductMainId and SeatSize. Details without
                    // a match keep their MonthlyCharge. The change is made on the detail objects
                    // themselves.
                    orderObj.OrderDetails = orderObj.OrderDetails.Select(x => {
                        var discount = longTermRentals.OrderByDescending(x => x.CycleNo)
                                                      .FirstOrDefault(c => c.ProductMainId == x.ProductMainId && x.SeatSize == c.SeatSize);
                        if (discount != null) {
                            x.MonthlyCharge = discount.Price;
                        }
                        return x;
                    }).ToList();
                }
            }

            // generate a list of available renew products
            var renewProducts = new List<RenewOrderMain.OrderProductItem>();
            // excessQty is reassigned for each detail from the first pending excess return
            // request, or set to 0 when there is none.
            var excessQty = 0;
            foreach (var detail in orderObj.OrderDetails)
            {
                var excessReturnRequest = await _orderService.GetExcessReturnRequest(detail.Id);
                excessQty = excessReturnRequest != null && excessReturnRequest.Any() ? excessReturnRequest.FirstOrDefault().ReturnQty.GetValueOrDefault() : 0;

                long type = (long)ZendeVio.Core.Enums.OrderDetail.ProductType.Additions;
                var relationType = ZendeVio.Core.Enums.ProductRelation.RelationType.Additions;
                // Details without a main product keep the Additions type and relation. Otherwise
                // the main product's type is used, falling back to 0 when that product cannot be
                // loaded.
                if (detail.ProductMainId > 0)
                {
                    var mainProductObj = await _productService.GetMainProductObj(detail.ProductMainId);
                    type = (long)(mainProductObj?.EN_ProductType ?? 0);
                    relationType = ZendeVio.Core.Enums.ProductRelation.RelationType.Product;
                }

                // Build a product item
                var renewProduct = new RenewOrderMain.OrderProductItem();
                // ConvertHelper.Reflection fills the item from the detail first; the assignments
                // that follow then override the delivery type, product type, quantity and rule.
                ConvertHelper.Reflection(renewProduct, detail);

                // Delivery Type
                renewProduct.DeliveryType = GetDeliveryType(detail.EN_Level1);

                // Product Type
                renewProduct.ProductType = type;

                // Quantity
                var renewRelationItem = new RelationItem()
                {
                    MainProductId = detail.ProductMainId,
                    RelationProductId = detail.ProductId,
                    RelationType = relationType,
                    IsRequired = detail.IsRequired
                };
                // The StockUtil sees this one relation item only and gets the picked-up quantity
                // as OccupiedQty, so the quantity it returns concerns this single line.
                var stockUtil = new StockUtil.Item()
                {
                    ProductType = type,
                    ltReservedDetailAll = ltOrderReservedDetails,
                    MainProductId = detail.ProductMainId,
                    OccupiedQty = detail.PickUpQty.GetValueOrDefault(),
                    RelationProductId = renewRelationItem.RelationProductId,
                    WheelchairCateId = wheelchairCateId,
                    ltSeatWidthAttrAll = ltSeatWidthAttrAll,
                    SelectedSeatSize = detail.SeatSize,
                    ltRelationItemAll = new List<RelationItem> { renewRelationItem }
                };
                renewProduct.Quantity = stockUtil.GetRenewOrderItemQty();
                // With MaxQty 0 the line can still be renewed at the quantity already held; MaxQty
                // 0 and PickUpQty 2 give 2.
                if (stockUtil.MaxQty == 0 && detail.PickUpQty.GetValueOrDefault() > 0)
                {
                    renewProduct.Quantity = detail.PickUpQty.GetValueOrDefault();
                }
                // A line with MaxQty 0, nothing held and no pending excess return is left out of
                // the result.
                if (stockUtil.MaxQty == 0 && detail.PickUpQty.GetValueOrDefault() == 0 && excessQty == 0)
                {
                    continue;
                }
                // While an excess return is pending, the quantity is cut to MaxQty minus the held
                // quantity when that is not negative and is below the excess. For example, MaxQty 5, held 3 and excess
                // 4 give 2.
                if (excessQty > 0)
                {
                    relationType = ZendeVio.Core.Enums.ProductRelation.RelationType.Product;
                    var maxQty = stockUtil.MaxQty;
                    var balance = maxQty - detail.PickUpQty.GetValueOrDefault();
                    if (balance >= 0 && balance < excessQty)
                    {
                        renewProduct.Quantity = balance;
                    }
                }

                // Product Rule
                renewProduct.ProductRule = new RenewOrderMain.ProductRule()
                {
                    IsRequired = detail.IsRequired,
                    IsSelectQuantity = detail.IsSelectQuantity,
                    IsIncludeOccupiedQty = null
                };

                // Add iten into list
                renewProducts.Add(renewProduct);

                // Relation Items
                if (relationType == ZendeVio.Core.Enums.ProductRelation.RelationType.Product &&
                    detail.ProductMainId > 0 &&
                    type != (long)ProductType.Package &&
                    detail.ProductId > 0)
                {
                    // Only non-package main products with a positive ProductId get companions.
                    // Supplies and additions are looked up by ProductId, not ProductMainId, and
                    // each one is added as a separate item with quantity 1, ProductId 0, no
                    // delivery type and IsIncludeOccupiedQty false.
                    var supplies = await _productService.GetRelationItems(detail.ProductId.GetValueOrDefault(), ZendeVio.Core.Enums.ProductRelation.RelationType.Supplies);
                    if (supplies != null)
                    {
                        supplies.ForEach(x =>
                        {
                            renewProducts.Add(new RenewOrderMain.OrderProductItem
                            {
                                ProductType = x.EN_ProductType,
                                DeliveryType = null,
                                ProductMainId = x.MainProductId,
                                ProductId = 0,
                                Name = x.OtherName,
                                Sort = x.Sort,
                                Quantity = 1,
                                ProductRule = new RenewOrderMain.ProductRule
                                {
                                    IsRequired = x.IsRequired.GetValueOrDefault(),
                                    IsSelectQuantity = x.IsSelectQuantity,
                                    IsIncludeOccupiedQty = false,
                                },
                            });
                        });
                    }
                    // Additions take the same shape as supplies. Two details with the same
                    // ProductId each add their own copies of these items.
                    var addition = await _productService.GetRelationItems(detail.ProductId.GetValueOrDefault(), ZendeVio.Core.Enums.ProductRelation.RelationType.Additions);
                    if (addition != null)
                    {
                        addition.ForEach(x =>
                        {
                            renewProducts.Add(new RenewOrderMain.OrderProductItem
                            {
                                ProductType = x.EN_ProductType,
                                DeliveryType = null,
                                ProductMainId = x.MainProductId,
                                ProductId = 0,
                                Name = x.OtherName,
                                Sort = x.Sort,
                                Quantity = 1,
                                ProductRule = new RenewOrderMain.ProductRule
                                {
                                    IsRequired = x.IsRequired.GetValueOrDefault(),
                                    IsSelectQuantity = x.IsSelectQuantity,
                                    IsIncludeOccupiedQty = false,
                                },
                            });
                        });
                    }
                }
            }
            // Items stay in loop order, with each main line followed by its supplies and then its
            // additions; they are not sorted by Sort here.
            result.RenewProducts = renewProducts;
            return result;
        }
    }
}
