/*
 * Handles a renewal request on a rental order. Each chosen line is either renewed (EN_RenewStatus
 * 100) onto a new renewal order or returned (200) through recycle orders. The method first loads
 * the order, scoped to the caller, checks every requested line, and reprices renewed lines from
 * current product data. It then writes everything inside one TransactionScope. Related accessory,
 * bundle and gift lines follow their main line through the TransformTo helpers. Finally it closes
 * the original order when none of its lines is still in status 700, and any failure inside the
 * scope is reported as CreateFailure.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.OrderDetail;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Middlewares;
using ZendeVio.Web.Models;
using static ZendeVio.Web.Models.Order;
using static ZendeVio.Web.Models.User;
using static ZendeVio.Web.Helpers.Order.TransformTo;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using OrderAddress = ZendeVio.Core.Entities.OrderAddress;
using OrderDetail = ZendeVio.Core.Entities.OrderDetail;
using OrderMain = ZendeVio.Core.Entities.OrderMain;
using OrderOther = ZendeVio.Core.Entities.OrderOther;
using Sequence = ZendeVio.Core.Entities.Sequence;

namespace ZendeVio.Web.WebApi
{
    public partial class OrderController : BaseApiController
    {
        /// <summary>
        /// 續租(新)
        /// </summary>
        /// <remarks>
        /// EN_RenewStatus = ("續租100"、"歸還200")
        /// </remarks>
        [HttpPatch(Name = "StoreRenewOrderV2")]
        public async Task<IActionResult> Renew([FromBody] Models.RenewOrder.Main patchBody)
        {
            // With no resolved user the method returns null and touches nothing.
            var userObj = await CheckAndGetUser();
            if (userObj != null)
            {
                // 主訂單
                var mainObj = await _orderMainRepo.FirstOrDefaultAsync(r => r.DeleteDatetime == null && (
                    (userObj.enType == Core.Enums.User.Type.直客 && r.UserId == userObj.Id) ||
                    (userObj.enType == Core.Enums.User.Type.通路轉介 && r.UserId == userObj.Id) ||
                    (userObj.enType == Core.Enums.User.Type.通路 && r.OwnerStoreId == userObj.StoreId)) &&
                    r.Id == patchBody.Id);
                // The order must be live and belong to the caller: 直客 and 通路轉介 users through
                // UserId, 通路 users through OwnerStoreId. Anything else is logged and reported as
                // NotFound.
                if (mainObj == null) { Velvevio.Debug.AppendLog("OrderMain == null, id: " + patchBody.Id); throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound); }
                // The original order's addresses are loaded now so they can be copied onto the
                // renewal order inside the transaction.
                var ltAddress = await _orderService.GetOrderAddressList(mainObj.Id);
                // 子訂單
                var ltDetailAll = await _orderDetailRepo.Where(r =>
                    r.OrderId == patchBody.Id &&
                    r.DeleteDatetime == null)
                    .ToListAsync();
                if (ltDetailAll == null) { Velvevio.Debug.AppendLog("OrderDetail == null, OrderId: " + patchBody.Id); throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound); }
                // check
                var bodyOrderDetails = patchBody.Details;
                // An empty or missing Details list is rejected. Every requested line id must also
                // be a live line of this order, so a foreign or deleted id raises NotFound before
                // any write.
                if (bodyOrderDetails == null || bodyOrderDetails.Count == 0)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                }
                foreach (var item in bodyOrderDetails)
                {
                    var detailObj = ltDetailAll.FirstOrDefault(o => o.Id == item.Id);
                    if (detailObj == null) { Velvevio.Debug.AppendLog("detailObj == null, id: " + item.Id); throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound); }
                }
                // 商品清單
                var ltProductAll = await _productService.GetList(ltDetailAll.Select(x => x.ProductId).ToList(), userObj.StoreId, null);
                // 續租: 依商品重新取得租金與成本
                var ltRenewDetails = bodyOrderDetails.Where(o => o.EN_RenewStatus == 100).ToList();
                // Products are loaded for the order's own line product ids and the caller's
                // StoreId. Renewed lines are repriced from them: 週租 takes WeeklyCharge and
                // WeeklyCost, 月租 takes MonthlyCharge and MonthlyCost, and both overwrite what the
                // client sent. Any other period type keeps the client's UnitPrice and Cost.
                if (ltRenewDetails.Any())
                {
                    if (ltProductAll == null || ltProductAll.Count == 0)
                    {
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                    }
                    foreach (var item in ltRenewDetails)
                    {
                        // The product is found through the stored line's ProductId, not the
                        // request's, so pricing follows the line as saved.
                        var productObj = ltProductAll.FirstOrDefault(o => o.Id == ltDetailAll.First(d => d.Id == item.Id).ProductId);
                        if (productObj == null)
                        {
                            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotExistProduct);
                        }
                        if (item.PeriodType == Core.Enums.OrderDetail.PeriodType.週租)
                        {
                            item.UnitPrice = productObj.WeeklyCharge;
                            item.Cost = productObj.WeeklyCost;
                        }
                        else if (item.PeriodType == Core.Enums.OrderDetail.PeriodType.月租)
                        {
                            item.UnitPrice = productObj.MonthlyCharge;
                            item.Cost = productObj.MonthlyCost;
                        }
                        // Supplies are repriced with the main line's period type, and only
                        // UnitPrice changes. Since ltProductAll holds only products already on the
                        // order, a supply whose product is not there raises NotExistProduct.
                        if (item.ltSupplies != null && item.ltSupplies.Count > 0)
                        {
                            foreach (var obj in item.ltSupplies)
                            {
                                productObj = ltProductAll.FirstOrDefault(o => o.Id == obj.ProductId);
                                if (productObj == null)
                                {
                                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotExistProduct);
                                }
                                if (item.PeriodType == Core.Enums.OrderDetail.PeriodType.週租)
                                {
                                    obj.UnitPrice = productObj.WeeklyCharge;
                                }
                                else if (item.PeriodType == Core.Enums.OrderDetail.PeriodType.月租)
                                {
                                    obj.UnitPrice = productObj.MonthlyCharge;
                                }
                            }
                        }
                    }
                }
                // 歸還: 檢查退租期限
                var ltReturnDetails = bodyOrderDetails.Where(o => o.EN_RenewStatus == 200).ToList();
                // A return is allowed up to three days after the line's EndDate. For example, an
                // EndDate of the 10th can be returned through the 13th and is refused from the
                // 14th with NotAllowReturn. EndDate.Value requires the stored line to have an end
                // date.
                if (ltReturnDetails.Any())
                {
                    if (ltProductAll == null || ltProductAll.Count == 0)
                    {
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                    }
                    foreach (var item in ltReturnDetails)
                    {
                        var detailObj = ltDetailAll.FirstOrDefault(o => o.Id == item.Id);
                        if (detailObj != null)
                        {
                            if (detailObj.EndDate.Value.AddDays(3) < DateTime.Today)
                            {
                                Velvevio.Debug.AppendLog("超出可退租期限(D+3)，只能續租, id: " + item.Id);
                                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotAllowReturn);
                            }
                        }
                        // For returns, the request's ProductId must be among the order's products,
                        // unlike the renewal check, which uses the stored line.
                        var productObj = ltProductAll.FirstOrDefault(o => o.Id == item.ProductId);
                        if (productObj == null)
                        {
                            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotExistProduct);
                        }
                    }
                }
                // patchBody is replaced by the helper's result, and every later read of it,
                // including the detail loop inside the transaction, uses the returned object.
                patchBody = await HandleRenewFreightage(patchBody, userObj);
                // The bed freight type id decides which of the two recycle orders a returned line
                // belongs to.
                var bedFreightTypeId = await _sysConfigService.GetBedFreightTypeId();
                var id = "";
                /// TransactionScope
                /// https://learn.microsoft.com/zh-tw/dotnet/framework/data/transactions/implementing-an-implicit-transaction-using-transaction-scope
                try
                {
                    // TransactionScopeAsyncFlowOption.Enabled lets the ambient transaction follow
                    // the awaits below. The writes commit only if scope.Complete() is reached;
                    // leaving the using block without it rolls back.
                    using var scope = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeAsyncFlowOption.Enabled);
                    List<OrderAddress> _ltCreateOrderAddress = new List<OrderAddress>();
                    // 建立續租單主檔
                    Velvevio.Debug.AppendLog(" create OrderMain: " + ltRenewDetails.Any().ToString());
                    OrderMain? _renewOrderMainObj = null;
                    // A renewal order is created only when at least one line is renewed. Its
                    // number comes from the RenewOrder sequence keyed on the original OrderNum.
                    // OriginalId keeps an existing OriginalId and otherwise uses this order's Id,
                    // so renewing a renewal still points at the first order in the chain.
                    if (ltRenewDetails != null && ltRenewDetails.Count > 0)
                    {
                        var renewOrderNum = await _sequenceService.GetNum(Core.Enums.Sequence.Type.RenewOrder, mainObj.OrderNum, -userObj.Id);
                        Velvevio.Debug.AppendLog("orderNum: " + renewOrderNum);

                        // Tenant details, source, rented-for and owner store are copied from the
                        // original order. Pay method, invoice fields and remark come from the
                        // request. The status is 700 for 通路 callers and 210 for everyone else.
                        _renewOrderMainObj = new OrderMain
                        {
                            OrderNum = renewOrderNum,
                            OriginalId = mainObj.OriginalId != null && mainObj.OriginalId != -1 ? mainObj.OriginalId : mainObj.Id,
                            EN_Type = 200,
                            UserId = userObj.Id,
                            EN_RentedFor = mainObj.EN_RentedFor,
                            EN_PayMethod = patchBody.EN_PayMethod,
                            EN_ShippingMethod = 9999,
                            EN_PaymentStatus = 100,
                            EN_Status = userObj.enType == Core.Enums.User.Type.通路 ? 700 : 210,
                            EN_Source = mainObj.EN_Source,
                            EN_InvoiceType = patchBody.Invoice.EN_InvoiceType,
                            InvoiceTaxNo = patchBody.Invoice.InvoiceTaxNo,
                            InvoiceTitle = patchBody.Invoice.InvoiceTitle,
                            EN_BillType = patchBody.Invoice.EN_BillType,
                            MobileBarcode = patchBody.Invoice.MobileBarcode,
                            TenantName = mainObj.TenantName,
                            Email = mainObj.Email,
                            TenantPhone = mainObj.TenantPhone,
                            TenantMobile = mainObj.TenantMobile,
                            TenantZipCode = mainObj.TenantZipCode,
                            TenantCounty = mainObj.TenantCounty,
                            TenantCity = mainObj.TenantCity,
                            TenantAddress = mainObj.TenantAddress,
                            TenantRelation = mainObj.TenantRelation,
                            OwnerStoreId = mainObj.OwnerStoreId,
                            Remark = patchBody.Remark
                        };
                        _renewOrderMainObj = await _orderMainRepo.AddAsync(_renewOrderMainObj, -userObj.Id);
                    }
                    // Every address except type 300 is copied. Only a non-通路 caller gets a fresh
                    // type 300 address built from the request's invoice block. All addresses are
                    // saved in one batch.
                    if (_renewOrderMainObj != null)
                    {
                        foreach (var o in ltAddress.Where(o => o.EN_Type != 300).ToList())
                        {
                            _ltCreateOrderAddress.Add(new OrderAddress
                            {
                                OrderId = _renewOrderMainObj.Id,
                                EN_Type = o.EN_Type,
                                StoreId = o.StoreId,
                                Receiver = o.Receiver,
                                Mobile = o.Mobile,
                                Phone = o.Phone,
                                ZipCode = o.ZipCode,
                                County = o.County,
                                City = o.City,
                                Address = o.Address,
                                FreightAreaId = o.FreightAreaId
                            });
                        }
                        // 非門店才帶入發票地址
                        if (userObj.enType != Core.Enums.User.Type.通路)
                        {
                            _ltCreateOrderAddress.Add(new OrderAddress
                            {
                                OrderId = _renewOrderMainObj.Id,
                                EN_Type = 300,
                                StoreId = -1,
                                Receiver = patchBody.Invoice.Receiver,
                                Mobile = patchBody.Invoice.Mobile,
                                ZipCode = patchBody.Invoice.ZipCode,
                                County = patchBody.Invoice.County,
                                City = patchBody.Invoice.City,
                                Address = patchBody.Invoice.Address
                            });
                        }
                        await _orderAddressRepo.AddRangeAsync(_ltCreateOrderAddress, -userObj.Id);
                    }
                    // 回收單
                    Velvevio.Debug.AppendLog("create RecycleMain: " + ltReturnDetails.Any().ToString());
                    RecycleMain? _recycleMainReturnObj = null;
                    RecycleMain? _recycleMainRenewObj = null;
                    // Up to two recycle orders are made. One is made when any returned line's
                    // request FreightTypeId differs from the bed type, and another when any equals
                    // it. They differ only in Is_CarryBed, and each draws its own Recycle sequence
                    // number. The ApplyDate cast throws if the request left it empty, which rolls
                    // the whole renewal back.
                    if (ltReturnDetails != null && ltReturnDetails.Count > 0)
                    {
                        // 一般品回收單
                        if (ltReturnDetails.Any(o => o.FreightTypeId != bedFreightTypeId))
                        {
                            var recycleNum = await _sequenceService.GetNum(Core.Enums.Sequence.Type.Recycle, -userObj.Id);
                            _recycleMainReturnObj = new RecycleMain
                            {
                                EN_Type = 100,
                                OrderMainId = mainObj.Id,
                                RecycleNum = recycleNum,
                                ApplyDate = (DateTime)patchBody.ApplyDate,
                                EN_Status = 100,
                                Is_CarryBed = 0,
                                FreightTypeId = -1,
                                FreightAreaId = -1,
                                Memo = "不續組，歸還",
                            };
                            _recycleMainReturnObj = await _recycleMainRepo.AddAsync(_recycleMainReturnObj, -userObj.Id);
                        }
                        // 床的回收單
                        if (ltReturnDetails.Any(o => o.FreightTypeId == bedFreightTypeId))
                        {
                            var recycleNum = await _sequenceService.GetNum(Core.Enums.Sequence.Type.Recycle, -userObj.Id);
                            _recycleMainRenewObj = new RecycleMain
                            {
                                EN_Type = 100,
                                OrderMainId = mainObj.Id,
                                RecycleNum = recycleNum,
                                ApplyDate = (DateTime)patchBody.ApplyDate,
                                EN_Status = 100,
                                Is_CarryBed = 1,
                                FreightTypeId = -1,
                                FreightAreaId = -1,
                                Memo = "不續組，歸還",
                            };
                            _recycleMainRenewObj = await _recycleMainRepo.AddAsync(_recycleMainRenewObj, -userObj.Id);
                        }
                    }
                    #region 建立續租單明細

                    Velvevio.Debug.AppendLog("子訂單 s");
                    var arrOrderDetail = new List<OrderDetail>(); // 更新detail
                    // The loop runs over patchBody.Details. Lines whose status is neither 100 nor
                    // 200 are still stamped with that status below and saved.
                    foreach (var item in patchBody.Details)
                    {
                        var detailObj = ltDetailAll.FirstOrDefault(o => o.Id == item.Id); // 依 續租單明細 找到明細
                        if (detailObj != null)
                        {
                            // 續租, EN_RenewStatus = 100(續租), 才建立續租單清單
                            if (item.EN_RenewStatus == 100)
                            {
                                // The renewed line copies product, quantity, period, ship place
                                // and buy type from the stored line. It takes the repriced
                                // UnitPrice, the new dates and the takeback fee from the request,
                                // and zeroes consumable fee, deposit and delivery charges.
                                // OriginalId points back to the first line of the chain: a line
                                // with OriginalId -1 uses its own Id.
                                Velvevio.Debug.AppendLog($"===== {item.ProductId}, {item.ProductName} x {item.Qty}, {item.TakebackFreightage}");
                                // 續租明細
                                var renewOrderDetailObj = new OrderDetail
                                {
                                    OrderId = _renewOrderMainObj.Id,
                                    OriginalId = detailObj.OriginalId == -1 ? detailObj.Id : detailObj.OriginalId,
                                    ParentProductId = detailObj.ParentProductId,
                                    ProductId = detailObj.ProductId,
                                    ProductCode = detailObj.ProductCode,
                                    ProductName = detailObj.ProductName,
                                    CoverImage = detailObj.CoverImage,
                                    FreightTypeId = detailObj.FreightTypeId,
                                    EN_PeriodType = detailObj.EN_PeriodType,
                                    UnitPrice = item.UnitPrice, 
                                    Qty = detailObj.Qty,
                                    StartDate = item.RenewStartDate,
                                    EndDate = item.RenewEndDate,
                                    ConsumableFee = 0,
                                    Deposit = 0,
                                    DepositRefund = 0,
                                    DeliveryFreightage = 0,
                                    TakebackFreightage = item.RenewTakebackFreightage,
                                    EN_Status = 700,
                                    EN_RenewStatus = 0,
                                    EN_ShipPlace = detailObj.EN_ShipPlace,
                                    EN_BuyType = detailObj.EN_BuyType,
                                    SeatWidthAttrId = detailObj.SeatWidthAttrId,
                                };
                                // 同意續租的商品成本
                                if (userObj.enType == Core.Enums.User.Type.通路轉介 || mainObj.EN_Source == 300)
                                {
                                    // 加盟店: 成本為租金換算
                                    renewOrderDetailObj.Cost = (int)Math.Round(item.UnitPrice * 0.1, MidpointRounding.AwayFromZero);
                                }
                                else if (userObj.enType == Core.Enums.User.Type.通路 || mainObj.EN_Source == 200)
                                {
                                    // Cost for 通路轉介 callers or source 300 is 10% of UnitPrice,
                                    // rounded half away from zero: 1250 gives 125 and 1255 gives
                                    // 126. For 通路 callers or source 200, the product cost applies
                                    // only when EN_RentedFor is 100. In every other case Cost is
                                    // left at its default.
                                    if (mainObj.EN_RentedFor == 100)
                                    {
                                        // 門店: 續租單成本用商品成本
                                        renewOrderDetailObj.Cost = item.Cost;
                                    }
                                }
                                // 建立新的續租訂單明細
                                var newRenewDetailObj = await _orderDetailRepo.AddAsync(renewOrderDetailObj, -userObj.Id);
                                // The saved row replaces the local object, so the helpers below
                                // see its generated Id when linking related lines.
                                renewOrderDetailObj = newRenewDetailObj;

                                // 原訂單狀態改 800
                                detailObj.EN_Status = 800;
                                // 上一個配件也要一起轉續租
                                var transformToRenew = new Helpers.Order.TransformTo.Renew
                                {
                                    mainOrderDetailObj = renewOrderDetailObj,
                                    ltDetailAll = ltDetailAll,
                                    ltProductAll = ltProductAll,
                                    ltCreateOrderDetails = new List<OrderDetail>(),
                                    ltUpdateOrderDetails = new List<OrderDetail>()
                                };
                                // Related lines of these three buy types are moved to the renewal
                                // line by the helper. It fills a create list and an update list,
                                // and each list is written only when it is not empty.
                                transformToRenew.GetProductRelationOrderDetails(Core.Enums.OrderDetail.BuyType.加租_配件耗材);
                                transformToRenew.GetProductRelationOrderDetails(Core.Enums.OrderDetail.BuyType.租借_組合品);
                                transformToRenew.GetProductRelationOrderDetails(Core.Enums.OrderDetail.BuyType.贈送_耗材);
                                if(transformToRenew.ltCreateOrderDetails.Count > 0){
                                    await _orderDetailRepo.AddRangeAsync(transformToRenew.ltCreateOrderDetails, -userObj.Id);
                                }
                                if(transformToRenew.ltUpdateOrderDetails.Count > 0){
                                    await _orderDetailRepo.UpdateRangeAsync(transformToRenew.ltUpdateOrderDetails, -userObj.Id);
                                }
                                // 上一個配件轉續租結束
                            }
                            else if (item.EN_RenewStatus == 200)
                            {
                                // 不續租, 不建立續租單清單
                                // 原訂單狀態改 900
                                detailObj.EN_Status = 900;

                                // A returned line always moves to status 900. Only products with
                                // EN_Recovery 1 get recycle rows; other returns skip straight to
                                // the freight fee check.
                                var productObj = ltProductAll.FirstOrDefault(o => o.Id == detailObj.ProductId); // 依 續租單明細 找到商品, 檢查是否要歸還
                                if (productObj != null && productObj.EN_Recovery == 1)
                                {
                                    // 回收單(配件)
                                    var recycleMainId = (long)-1;
                                    // The stored line's FreightTypeId picks the recycle order. The
                                    // orders were created from the request's FreightTypeId, so
                                    // when the two disagree the matching order is missing and
                                    // Shipment_RecycleError is raised.
                                    if (detailObj.FreightTypeId == bedFreightTypeId)
                                    {
                                        // 回收品項是床
                                        if (_recycleMainRenewObj == null)
                                        {
                                            // _recycleMainRenewObj == null, 表示這個service 沒有床, 可以criticalError了
                                            Velvevio.Debug.AppendLog("品項為床，但無床的回收單!");
                                            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Shipment_RecycleError);
                                        }
                                        else
                                        {
                                            recycleMainId = _recycleMainRenewObj.Id;
                                        }
                                    }
                                    else
                                    {
                                        // 回收品項是一般品
                                        if (_recycleMainReturnObj == null)
                                        {
                                            // _recycleMainReturnObj == null, 表示這個service 沒有一般品, 可以criticalError了
                                            Velvevio.Debug.AppendLog("品項為一般品，但無一般品的出貨單!");
                                            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Shipment_RecycleError);
                                        }
                                        else
                                        {
                                            recycleMainId = _recycleMainReturnObj.Id;
                                        }
                                    }
                                    // 回收單
                                    var recycleDetailObj = new RecycleDetail
                                    {
                                        RecycleId = recycleMainId,
                                        OrderDetailId = detailObj.OriginalId == -1 ? detailObj.Id : detailObj.OriginalId, // OriginalId == -1，訂單是第一次上架的訂單，用detailObj.Id
                                        ParentProductId = detailObj.ParentProductId,
                                        ProductId = detailObj.ProductId,
                                        Qty = detailObj.Qty
                                    };
                                    await _recycleDetailRepo.AddAsync(recycleDetailObj, -userObj.Id);

                                    // 上一個配件也要一起轉返退
                                    var transformToRecycle = new Helpers.Order.TransformTo.Recycle
                                    {
                                        productId = detailObj.ProductId,
                                        recycleMainId = recycleMainId,
                                        ltDetailAll = ltDetailAll,
                                        ltProductAll = ltProductAll,
                                        ltCreateRecycleDetails = new List<RecycleDetail>(),
                                        ltUpdateOrderDetails = new List<OrderDetail>()
                                    };
                                    // The related lines of the returned product are collected into
                                    // recycle details on the same recycle order, and the changes
                                    // to those lines are saved as updates.
                                    transformToRecycle.GetReturnRelationOrderDetails(Core.Enums.OrderDetail.BuyType.加租_配件耗材);
                                    transformToRecycle.GetReturnRelationOrderDetails(Core.Enums.OrderDetail.BuyType.租借_組合品);
                                    transformToRecycle.GetReturnRelationOrderDetails(Core.Enums.OrderDetail.BuyType.贈送_耗材);
                                    if(transformToRecycle.ltCreateRecycleDetails.Count > 0){
                                        await _recycleDetailRepo.AddRangeAsync(transformToRecycle.ltCreateRecycleDetails, -userObj.Id);
                                    }
                                    if(transformToRecycle.ltUpdateOrderDetails.Count > 0){
                                        await _orderDetailRepo.UpdateRangeAsync(transformToRecycle.ltUpdateOrderDetails, -userObj.Id);
                                    }
                                    // 上一個配件也要一起轉返退結束
                                }
                                // 退租加收運費
                                if(item.RenewTakebackFreightage != 0){
                                    // A nonzero takeback fee, positive or negative, becomes an
                                    // extra charge row on the matching order line. The billing
                                    // target is 200 for source-200 orders and 100 otherwise, and
                                    // the description carries the original OrderNum.
                                    await _orderOtherRepo.AddAsync(new OrderOther
                                    {
                                        OrderId = _renewOrderMainObj == null ? mainObj.Id : _renewOrderMainObj.Id, // 無續租單用原訂單Id，有續租單用續租單Id
                                        OrderDetailId = detailObj.Id,
                                        EN_Type = 100,
                                        EN_BillingTarget = mainObj.EN_Source == 200 ? 200 : 100, // 租客
                                        Fee = item.RenewTakebackFreightage,
                                        Description = (mainObj.OrderNum + " 退租加收運費: " + detailObj.ProductName),
                                        EN_PaymentStatus = 100,
                                        EN_ShippingMethod = 900
                                    }, -userObj.Id);
                                }
                            }
                            // The request's EN_RenewStatus is always written back, so the stored
                            // line records which choice was made.
                            detailObj.EN_RenewStatus = item.EN_RenewStatus;
                            Velvevio.Debug.AppendLog(Core.Helpers.JsonHelper.ToJson(detailObj));
                            arrOrderDetail.Add(detailObj);
                        }
                    }
                    // Every touched line, with its new status and renew status, is saved in one
                    // batch after the loop.
                    await _orderDetailRepo.UpdateRangeAsync(arrOrderDetail, -userObj.Id);
                    Velvevio.Debug.AppendLog("子訂單 e");
                    #endregion
                    #region 續租單有加運費，修改付款資訊
                    // Receipts uploaded against the negated original order id are moved onto the
                    // renewal order, and finding any marks the renewal as paid (200). With none,
                    // the renewal keeps payment status 100.
                    if (
                        (_renewOrderMainObj != null) && 
                        (_renewOrderMainObj.EN_PayMethod == 100)
                    ){
                        // 信用卡付款才有處理
                        var orderReceiptObjs = await _orderReceiptRepo.Where(r =>
                            (r.DeleteDatetime == null) &&
                            (r.OrderId == -mainObj.Id)
                        ).ToListAsync();
                        if (orderReceiptObjs.Count > 0)
                        {
                            // 把orderReceiptObj對應orderId 改成續租單id
                            foreach(var orderReceiptObj in orderReceiptObjs){
                                orderReceiptObj.OrderId = _renewOrderMainObj.Id;
                            }
                            await _orderReceiptRepo.UpdateRangeAsync(orderReceiptObjs, -userObj.Id);
                            // 改訂單為已付款
                            _renewOrderMainObj.EN_PaymentStatus = 200;
                            await _orderMainRepo.UpdateAsync(_renewOrderMainObj, -userObj.Id);
                        }
                    }
                    #endregion
                    #region 是否全部轉續租或歸還，是則完成此原訂單mainObj.EN_Status = 800
                    Velvevio.Debug.AppendLog("檢查是否全部轉續租或歸還 S");
                    // The count is read from the database inside the transaction, after the batch
                    // update above. Lines just set to 800 or 900 therefore no longer hold the
                    // order open; if it ran earlier, they would still count.
                    var resultCheckAllRenewOrReturn = _orderDetailRepo
                        .ReadOnly()
                        .Where(r => r.OrderId == mainObj.Id && r.DeleteDatetime == null && r.EN_Status == 700);
                    // ToQueryString logs the SQL of the count query.
                    Velvevio.Debug.AppendLog(resultCheckAllRenewOrReturn.ToQueryString());
                    var CountCheckAllRenewOrReturn = await resultCheckAllRenewOrReturn.CountAsync();
                    // When no line is left in status 700, the original order itself is set to 800
                    // and saved.
                    if (CountCheckAllRenewOrReturn == 0)
                    {
                        Velvevio.Debug.AppendLog("Close Main, " + mainObj.OrderNum);
                        mainObj.EN_Status = 800;
                        Velvevio.Debug.AppendLog(Core.Helpers.JsonHelper.ToJson(mainObj));
                        await _orderMainRepo.UpdateAsync(mainObj, -userObj.Id);
                    }
                    Velvevio.Debug.AppendLog("檢查是否全部轉續租或歸還 E");
                    #endregion
                    // This is reached only when every step above succeeded, and it is what lets
                    // the transaction commit when the scope is disposed.
                    scope.Complete();
                }
                catch (Exception ex)
                {
                    // Every failure is logged and rethrown as CreateFailure, including
                    // CustomExceptions such as Shipment_RecycleError, so the caller never sees the
                    // inner status.
                    id = ex.Message;
                    Velvevio.Debug.AppendLog(ex.ToString());
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.CreateFailure); // 455;
                }
                // Ok carries no body; the new order and recycle ids are not returned.
                return Ok();
            }
            return null;
        }
    }
}
