/*
 * Handles the renewal step of a rental order: for each detail of an existing order, the caller
 * chooses to renew it or to return it. Requested details are checked first, outside any
 * transaction, against the caller's order, its products, the return date window and the invoice
 * fields. Then, inside one TransactionScope, renewals go into a new sub-renew OrderMain with
 * copied addresses and detail rows, and returns go into recycle orders (general items and beds
 * kept apart) plus freight and floor fee rows. Finally the original details are updated in one
 * batch, card receipts move to the new order, and the original order is closed when no detail
 * remains Renting.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Enums.Product;
using ZendeVio.Core.Extensions;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using ZendeVio.Core.Models.Common;
using ZendeVio.Core.Services;
using ZendeVio.Web.Filters;
using ZendeVio.Web.Helpers.Defender;
using ZendeVio.Web.Models.Order;
using ZendeVio.Web.Models.RenewOrder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Velvevio;
using System.Transactions;
using static ZendeVio.Core.Helpers.DateTimeHelper;
using static ZendeVio.Core.Helpers.Utils;
using static ZendeVio.Web.Helpers.Order;
using OrderDetail = ZendeVio.Core.Entities.OrderDetail;
using OrderDetailEnum = ZendeVio.Core.Enums.OrderDetail;

namespace ZendeVio.Web.WebApi
{
    public partial class OrderController : BaseApiController
    {
        /// <summary>
        /// 三合一訂單-續租
        /// </summary>
        [ProducesResponseType(typeof(BaseApiResult<Order>), 200)]
        [HttpPatch($"{nameof(CreateRenew)}")]
        public async Task<IActionResult> CreateRenew([FromBody] Main patchBody)
        {
            // When no user is resolved the action returns null at once and nothing is read or
            // written.
            User userObj = await CheckAndGetUser();
            if (userObj == null)
                return null;

            // Finds the order only if it is not deleted and the caller may see it: C and B users
            // must own it by UserId, A users must share its OwnerStoreId with their StoreId. Any
            // other user type never matches, so it gets DataNoFound.
            var orderMainObj = await _orderMainRepo.FirstOrDefaultAsync(r => r.DeleteDatetime == null && 
                                        ((userObj.enType == User.enTypeList.C && r.UserId == userObj.Id) || (userObj.enType == User.enTypeList.B && r.UserId == userObj.Id) || (userObj.enType == User.enTypeList.A && r.OwnerStoreId == userObj.StoreId)) && r.Id == patchBody.Id);

            if (orderMainObj == null)
            {
                // The id is logged with isSaveToDB before the DataNoFound error is thrown, so a
                // failed lookup can be traced.
                Debug.AppendLog("OrderMain == null, id: " + patchBody.Id, isSaveToDB: true);
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.DataNoFound);
            }

            // These addresses are read before the transaction; later every non-Billing one is
            // copied onto the new sub-renew order.
            var ltOrderAddresses = await _orderService.GetOrderAddressList(orderMainObj.Id);
            // Only non-deleted details of the order are loaded. This list is the source for every
            // later lookup by detail id, and its entities are changed and saved in the
            // transaction.
            var ltDetailObj = await _orderDetailRepo.Where(d => d.OrderId == patchBody.Id && d.DeleteDatetime == null).ToListAsync();
            if (ltDetailObj == null)
            {
                Debug.AppendLog("OrderDetail == null, OrderId: " + patchBody.Id, isSaveToDB: true);
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.DataNoFound);
            }

            // 檢查傳入資料
            if (patchBody.Details == null || patchBody.Details.Count == 0)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.MissingItem);

            // Every requested detail id must belong to this order's non-deleted details. One
            // unknown id rejects the whole request before anything is written, so the lookup
            // inside the transaction always finds a match.
            foreach (var item in patchBody.Details)
            {
                var detailObj = ltDetailObj.FirstOrDefault(o => o.Id == item.Id);
                if (detailObj == null)
                {
                    Debug.AppendLog("detailObj == null, id: " + item.Id, isSaveToDB: true);
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.DataNoFound);
                }
            }

            // Products are loaded for all details of the order, not just the requested ones, and
            // scoped to the caller's StoreId. The same list prices renewals, checks returns and
            // supplies, and is handed to the TransformTo helpers.
            List<ProductMain> ltProductObj = await _productService.GetList(ltDetailObj.Select(x => x.ProductId).ToList(), userObj.StoreId);

            // 找出要續租的明細
            var ltRenewDetails = patchBody.Details.Where(o => o.EN_RenewStatus == OrderDetail.EN_RenewStatusList.Renew).ToList();
            // An order rented for DisplayInStore may still be returned, but a request holding even
            // one Renew item is logged and rejected with InvalidRentedFor.
            if (orderMainObj.EN_RentedFor == OrderMain.EN_RentedForList.DisplayInStore && ltRenewDetails.Any()) {
                await CreateExceptionLog(userObj.Id, "OrderController.CreateRenew", "ASE.InvalidRentedFor, 門市展示訂單不可續租, OrderMainId: " + orderMainObj.Id);
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.InvalidRentedFor);
            }
            // Pricing runs only when at least one renewal exists, and it writes the computed
            // prices and dates back onto the request items that are used later.
            if (ltRenewDetails.Any())
            {
                // With renewals but no products at all, the request fails with DataNoFound before
                // each product is checked.
                if (ltProductObj == null || ltProductObj.Count == 0)
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.DataNoFound);

                foreach (var item in ltRenewDetails)
                {
                    // The product is found through the stored detail's ProductId, not the
                    // ProductId sent by the client, so the client cannot change which product sets
                    // the price.
                    var productObj = ltProductObj.FirstOrDefault(o => o.Id == ltDetailObj.First(d => d.Id == item.Id).ProductId);
                    if (productObj == null)
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.AssetDataError);

                    // 續租起日 = 原商品結束日 + 1天; ex. 原商品結束日 03/31 ==> 續租起日 = 04/01
                    item.RenewStartDate = ltDetailObj.First(o => o.Id == item.Id).EndDate!.Value.AddDays(1);

                    // 檢查續租迄日不得早於續租起日
                    if (item.RenewEndDate != null && item.RenewEndDate.Value < item.RenewStartDate.Value) {
                        // Checked only when a renew end date is given. Example: original end 03/31
                        // gives a start of 04/01, so an end of 03/31 is rejected and an end of
                        // 04/01 is accepted as a one-day period.
                        await CreateExceptionLog(userObj.Id, "OrderController.CreateRenew", "ASE.InvalidParameter, 續租迄日早於起日: " + item.RenewEndDate + " < " + item.RenewStartDate);
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.ASE_InvalidParameter);
                    }

                    (item.UnitPrice, item.Cost) = GetRentalUnitPriceWithCost(productObj, (int)item.PeriodType);

                    // Each supply of a renewed item is priced with the parent item's PeriodType.
                    // Its product must be among the products of this order's details, or
                    // AssetDataError is thrown.
                    if (item.ltSupplies != null && item.ltSupplies.Count > 0)
                    {
                        foreach (var obj in item.ltSupplies)
                        {
                            var supObj = ltProductObj.FirstOrDefault(o => o.Id == obj.ProductId);
                            if (supObj == null)
                                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.AssetDataError);

                            // Only UnitPrice is set for supplies. No cost is computed for them.
                            obj.UnitPrice = GetRentalUnitPrice(supObj, (int)item.PeriodType);
                        }
                    }
                }
            }

            // 找出要退租的明細
            var ltReturnDetails = patchBody.Details.Where(o => o.EN_RenewStatus == OrderDetail.EN_RenewStatusList.Return).ToList();
            // Returns need an apply date, and that date must fall within a window built from the
            // rent-type details.
            if (ltReturnDetails.Any())
            {
                if (patchBody.ApplyDate == null)
                {
                    // A return without an apply date is logged and rejected with
                    // ASE_InvalidParameter before any other return check runs.
                    await CreateExceptionLog(userObj.Id, "OrderController.CreateRenew", "ASE.InvalidParameter, 退租未填申請日");
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.ASE_InvalidParameter);
                }
                // 確認退租申請日是否正確
                var applyDay = patchBody.ApplyDate.Value.Date;
                // Only Rent and Rent_Deposit details set the window, so Buy and Service details
                // don't move it. With no such details the date is not checked at all.
                List<OrderDetail> ltSubOrdersNotService = ltDetailObj.Where(o => o.EN_BuyType == OrderDetail.EN_BuyTypeList.Rent || o.EN_BuyType == OrderDetail.EN_BuyTypeList.Rent_Deposit).ToList();
                if (ltSubOrdersNotService.Count > 0)
                {
                    // Takes the latest end date among the rent-type details. The cast throws if
                    // any of those details has a null EndDate.
                    DateTime maxDate = ltSubOrdersNotService.Max(o => (DateTime)o.EndDate!).Date;   // 取消耗品外的結束日
                    DateTime maxDatePlus3 = maxDate.AddDays(3);
                    // The apply day must lie from today up to three days after that latest end.
                    // Example: latest end 03/31 allows dates through 04/03, so 04/04 is rejected,
                    // and once today is after 04/03 no date can pass.
                    if (applyDay < DateTime.Today || applyDay > maxDatePlus3)
                    {
                        string[] Msg = {
                                        "ASE.InvalidParameter, 退租申請日不在可選範圍: ",
                                        applyDay.ToString("yyyy-MM-dd"),
                                        " 不在 ",
                                            DateTime.Today.ToString("yyyy-MM-dd"),
                                        " ~ ",
                                        maxDatePlus3.ToString("yyyy-MM-dd")
                                        };

                        // The rejected day and both window limits are joined into one log message,
                        // in yyyy-MM-dd form.
                        await CreateExceptionLog(userObj.Id, "OrderController.CreateRenew", string.Concat(Msg));
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.ASE_InvalidParameter);
                    }
                }

                if (ltProductObj == null || ltProductObj.Count == 0)
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.DataNoFound);

                // Each returned item is checked against its own end date as well as the order-wide
                // window.
                foreach (var item in ltReturnDetails)
                {
                    var orderDetailObj = ltDetailObj.FirstOrDefault(o => o.Id == item.Id);
                    if (orderDetailObj != null)
                    {
                        //獲取退租日期加3天的值
                        DateTime endDatePlusD3 = orderDetailObj.EndDate!.Value.AddDays(3);
                        //判斷退租時是否超過3天限時
                        if(endDatePlusD3 < DateTime.Today)
                        {
                            // Example: an end date of 03/31 allows a return until 04/03 inclusive.
                            // From 04/04 the item is out of its grace period and fails with
                            // ASE_OutOfExpirationDate, so it can only be renewed.
                            Debug.AppendLog("超出可退租期限(D+3)，只能續租, id: " + item.Id, true);
                            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.ASE_OutOfExpirationDate);
                        }
                    }

                    // Unlike the renewal loop, this lookup uses the ProductId sent by the client.
                    var productObj = ltProductObj.FirstOrDefault(o => o.Id == item.ProductId);
                    if (productObj == null)
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.AssetDataError);
                }
            }

            // A users skip all invoice checks. Every other user type must send a complete invoice
            // block.
            if (userObj.enType != User.enTypeList.A) // 企業不需要提供發票
            {
                // The invoice type must be C or B. Any other value is logged and rejected.
                if (patchBody.Invoice.EN_InvoiceType != (int)OrderMain.EN_InvoiceTypeList.C && patchBody.Invoice.EN_InvoiceType != (int)OrderMain.EN_InvoiceTypeList.B) {
                    await CreateExceptionLog(userObj.Id, "OrderController.CreateRenew", "ASE.InvalidParameter, 發票格式有誤: " + patchBody.Invoice.EN_InvoiceType);
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.ASE_InvalidParameter);
                }
                    
                // Type B needs a tax number that is not empty or only whitespace.
                if (patchBody.Invoice.EN_InvoiceType == (int)OrderMain.EN_InvoiceTypeList.B && (patchBody.Invoice.InvoiceTaxNo == null || patchBody.Invoice.InvoiceTaxNo.Trim().Length == 0)) {
                    await CreateExceptionLog(userObj.Id, "OrderController.CreateRenew", "ASE.InvalidParameter, 三聯式未填統一編號");
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.ASE_InvalidParameter);
                }

                // The bill type must be Paper or Electronic.
                if ((patchBody.Invoice.EN_BillType != OrderMain.EN_BillTypeList.Paper) && (patchBody.Invoice.EN_BillType != OrderMain.EN_BillTypeList.Electronic)) {
                    await CreateExceptionLog(userObj.Id, "OrderController.CreateRenew", "ASE.InvalidParameter, 發票索取方式有誤: " + patchBody.Invoice.EN_BillType);
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.ASE_InvalidParameter);
                }

                // 檢查紙本發票的寄送是否有完整的地址資訊
                if (  patchBody.Invoice.EN_BillType == OrderMain.EN_BillTypeList.Paper && 
                        ((patchBody.Invoice.Receiver == null || patchBody.Invoice.Receiver.Trim().Length == 0) ||
                         (patchBody.Invoice.Mobile == null || patchBody.Invoice.Mobile.Trim().Length == 0) ||
                         (patchBody.Invoice.ZipCode == null || patchBody.Invoice.ZipCode.Trim().Length == 0) ||
                         (patchBody.Invoice.Address == null || patchBody.Invoice.Address.Trim().Length == 0)))
                {
                    // Paper invoices need receiver, mobile, zip code and address, each not blank.
                    // County and City are not checked here.
                    await CreateExceptionLog(userObj.Id, "OrderController.CreateRenew", "ASE.AddressEmptyError, 紙本發票寄送資料不完整");
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.ASE_AddressEmpty);
                }

                // 檢查電子發票是否有填手機條碼載具
                if ((patchBody.Invoice.EN_InvoiceType == OrderMain.EN_InvoiceTypeList.C) && 
                    (patchBody.Invoice.EN_BillType == OrderMain.EN_BillTypeList.Electronic)) {
                    // Only the C plus Electronic combination needs a mobile barcode carrier.
                    if (patchBody.Invoice.MobileBarcode == null || patchBody.Invoice.MobileBarcode.Trim().Length == 0) {
                        await CreateExceptionLog(userObj.Id, "OrderController.CreateRenew", "ASE.EmptyMobileBarcode, 電子發票未填手機條碼載具");
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.ASE_EmptyMobileBarcode);
                    }
                }
            }

            // 檢查配送地址是否有需要添加/修改運費
            patchBody = await HandleRenewFreightage(patchBody, userObj);
            // The bed freight type id decides which recycle order each returned item joins, both
            // when the recycle orders are created and when their details are routed.
            long bedFreightTypeId = await _sysConfigService.GetBedFreightTypeId();
            // errMsg only holds the message of a caught exception.
            string errMsg = "";
            // Any exception in this block becomes DatabaseError for the client, including the
            // ASE_RecycleOrderNotFound errors thrown inside. The full exception is logged first.
            try
            {
                // AsyncFlowOption.Enabled lets the scope follow the awaits, so all repository
                // writes below join one ambient transaction. Leaving the block without Complete
                // rolls them all back.
                using var transaction = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);
                Debug.AppendLog(" create OrderMain: " + ltRenewDetails.Any(), isSaveToDB: true);

                string orderNum;
                OrderMain newOrderObj = null;
                // A new order is created only when something is renewed. For a request with only
                // returns, newOrderObj stays null and fees are charged to the original order.
                if (ltRenewDetails != null && ltRenewDetails.Count > 0)
                {
                    // 取得單號
                    orderNum = await _sequenceService.GetNum(Sequence.Type.OrderSubRenew, orderMainObj.OrderNum, -userObj.Id);
                    // The order number is drawn from the OrderSubRenew sequence, using the
                    // original order's number, and logged before the new order is built.
                    Debug.AppendLog("orderNum: " + orderNum, isSaveToDB: true);

                    // OriginalId always points to the root order. Example: renewing root order 10
                    // (OriginalId -1) gives OriginalId 10, and renewing that renewal again still
                    // gives 10. Status is CheckPass for A users and Apply for everyone else.
                    newOrderObj = new OrderMain
                    {
                        OrderNum = orderNum,
                        OriginalId = orderMainObj.OriginalId == -1 ? orderMainObj.Id : orderMainObj.OriginalId,
                        EN_Type = OrderMain.EN_TypeList.SubRenew,
                        UserId = userObj.Id,
                        EN_RentedFor = orderMainObj.EN_RentedFor,
                        EN_PayMethod = patchBody.EN_PayMethod,
                        EN_ShippingMethod = (int)OrderMain.EN_ShippingMethodList.Other,
                        EN_PaymentStatus = (int)OrderMain.EN_PaymentStatusList.NotYet,
                        EN_Status = (userObj.enType == User.enTypeList.A) ? (int)OrderMain.EN_StatusList.CheckPass : (int)OrderMain.EN_StatusList.Apply,
                        EN_Source = orderMainObj.EN_Source,
                        EN_InvoiceType = patchBody.Invoice.EN_InvoiceType,
                        InvoiceTaxNo = patchBody.Invoice.InvoiceTaxNo,
                        InvoiceTitle = patchBody.Invoice.InvoiceTitle,
                        EN_BillType = patchBody.Invoice.EN_BillType,
                        MobileBarcode = patchBody.Invoice.MobileBarcode,
                        TenantName = orderMainObj.TenantName,
                        Email = orderMainObj.Email,
                        TenantPhone = orderMainObj.TenantPhone,
                        TenantMobile = orderMainObj.TenantMobile,
                        TenantZipCode = orderMainObj.TenantZipCode,
                        TenantCounty = orderMainObj.TenantCounty,
                        TenantCity = orderMainObj.TenantCity,
                        TenantAddress = orderMainObj.TenantAddress,
                        TenantRelation = orderMainObj.TenantRelation,
                        OwnerStoreId = orderMainObj.OwnerStoreId,
                        Remark = patchBody.Remark
                    };

                    // The entity returned by AddAsync is kept because its Id is used as the
                    // foreign key for addresses, details, fees and receipts.
                    newOrderObj = await _orderMainRepo.AddAsync(newOrderObj, -userObj.Id);
                }

                // 需新增地址：租客直租、企業租客租借
                List<OrderAddress> ltCreateAddresses = new List<OrderAddress>();
                // Address copying depends on the new order, so a request with only returns adds no
                // addresses.
                if (newOrderObj != null)
                {
                    // Delivery and pickup addresses are copied from the original order. Its
                    // Billing address is left out because the invoice supplies a fresh one below.
                    foreach (var x in ltOrderAddresses.Where(o=>o.EN_Type!=(int)OrderAddress.EN_TypeList.Billing).ToList())
                    {
                        var tempAddress = new OrderAddress
                        {
                            OrderId = newOrderObj.Id,
                            EN_Type = x.EN_Type,    //送貨、取貨地址
                            StoreId=x.StoreId,
                            Receiver = x.Receiver,
                            Mobile = x.Mobile,
                            Phone = x.Phone,
                            ZipCode = x.ZipCode,
                            County = x.County,
                            City = x.City,
                            Address = x.Address,
                            FreightAreaId = x.FreightAreaId
                        };
                        ltCreateAddresses.Add(tempAddress);
                    }

                    // Non-A users get a Billing address built from the invoice fields, with
                    // StoreId -1. A users, who skipped the invoice checks, get none.
                    if ((int)userObj.enType != (int)User.enTypeList.A)
                    {
                        // 紙本發票的地址
                        ltCreateAddresses.Add(new OrderAddress
                        {
                            OrderId = newOrderObj.Id,
                            EN_Type = (int)OrderAddress.EN_TypeList.Billing,
                            StoreId = -1,
                            Receiver = patchBody.Invoice.Receiver,
                            Mobile = patchBody.Invoice.Mobile,
                            ZipCode = patchBody.Invoice.ZipCode,
                            County = patchBody.Invoice.County,
                            City = patchBody.Invoice.City,
                            Address = patchBody.Invoice.Address
                        });
                    }

                    // All copied and new addresses are written in one call, under the same negated
                    // user id passed to every write.
                    await _orderAddressRepo.AddRangeAsync(ltCreateAddresses, -userObj.Id);
                }

                // Logs whether any return items exist, just before the recycle orders are created.
                Debug.AppendLog("create RecycleMain: " + ltReturnDetails.Any(), isSaveToDB: true);

                RecycleMain recycleObj = null;
                RecycleMain bedRecycleObj = null;

                // 若有退租項目則建立回收單(一般品、床分開建立)
                if (ltReturnDetails != null && ltReturnDetails.Count > 0)
                {
                    // The general recycle order exists only if some return item's FreightTypeId
                    // differs from the bed type. This test uses the client's FreightTypeId, while
                    // routing later uses the stored detail's value, so the two must agree or
                    // routing fails with ASE_RecycleOrderNotFound.
                    if (ltReturnDetails.Any(x => x.FreightTypeId != bedFreightTypeId))
                    {
                        // Each recycle order draws its own number from the Recycle sequence.
                        string recycleNum = await _sequenceService.GetNum(Sequence.Type.Recycle, -userObj.Id); //取得回收單單號
                        recycleObj = new RecycleMain
                        {
                            EN_Type = RecycleMain.EN_TypeList.Refund,
                            OrderMainId = orderMainObj.Id,
                            RecycleNum = recycleNum,
                            ApplyDate = (DateTime)patchBody.ApplyDate!,
                            EN_Status = RecycleMain.EN_StatusList.NotYet,
                            Is_CarryBed = 0,
                            FreightTypeId = -1,
                            FreightAreaId = -1,
                            Memo = "不續組，歸還"
                        };
                        // The saved recycle order is kept because its Id becomes the RecycleId of
                        // the recycle details routed to it.
                        recycleObj = await _recycleMainRepo.AddAsync(recycleObj, -userObj.Id);
                    }

                    // Bed returns get their own recycle order, told apart by Is_CarryBed = 1.
                    if (ltReturnDetails.Any(x => x.FreightTypeId == bedFreightTypeId))
                    {
                        string recycleNum = await _sequenceService.GetNum(Sequence.Type.Recycle, -userObj.Id);
                        bedRecycleObj = new RecycleMain
                        {
                            EN_Type = RecycleMain.EN_TypeList.Refund,
                            OrderMainId = orderMainObj.Id,
                            RecycleNum = recycleNum,
                            ApplyDate = (DateTime)patchBody.ApplyDate!,
                            EN_Status = RecycleMain.EN_StatusList.NotYet,
                            Is_CarryBed = 1,
                            FreightTypeId = -1,
                            FreightAreaId = -1,
                            Memo = "不續組，歸還"
                        };
                        // The bed recycle order's Id is likewise kept for routing bed items.
                        bedRecycleObj = await _recycleMainRepo.AddAsync(bedRecycleObj, -userObj.Id);
                    }

                }

                Debug.AppendLog("子訂單 s", isSaveToDB: true);
                // Changed original details are collected here and saved in one batch after the
                // loop. Related details found by the TransformTo helpers are saved separately,
                // inside the loop.
                List<OrderDetail> ltUpdateDetail = new List<OrderDetail>();
                foreach (var item in patchBody.Details)
                {
                    var detailObj = ltDetailObj.FirstOrDefault(o => o.Id == item.Id);
                    if (detailObj == null)
                        continue;

                    // Only Renew and Return do work here. Any other status only copies
                    // EN_RenewStatus onto the original detail below.
                    switch (item.EN_RenewStatus)
                    {
                        case OrderDetail.EN_RenewStatusList.Renew:
                            // Each renewed item's product, name, quantity and takeback freightage
                            // is logged before its new detail is built.
                            Debug.AppendLog($"===== {item.ProductId}, {item.ProductName} x {item.Qty}, {item.TakebackFreightage}", isSaveToDB: true);

                            // newOrderObj is never null in this branch, because a Renew item
                            // caused its creation. The new row takes the price and start date
                            // computed during validation and the client's end date. Deposit and
                            // consumable fee are zero, and its OriginalId chains to the root
                            // detail in the same way as the order.
                            OrderDetail newDetailObj = new OrderDetail
                            {
                                OrderId = newOrderObj.Id,
                                OriginalId = detailObj.OriginalId == -1 ? detailObj.Id : detailObj.OriginalId,
                                ParentProductId = detailObj.ParentProductId,
                                ParentOrderDetailId = detailObj.ParentOrderDetailId,
                                ProductId = detailObj.ProductId,
                                ProductCode = detailObj.ProductCode,
                                ProductName = detailObj.ProductName,
                                CoverImage = detailObj.CoverImage,
                                FreightTypeId = detailObj.FreightTypeId,
                                EN_PeriodType = detailObj.EN_PeriodType,
                                UnitPrice = item.UnitPrice, // 因為前端有可能修改週期，計價時會使用修改後的週期去算金額
                                Qty = detailObj.Qty,
                                StartDate = item.RenewStartDate,
                                EndDate = item.RenewEndDate,
                                ConsumableFee = 0,
                                Deposit = 0,    //此為押金
                                DepositRefund = 0,
                                DeliveryFreightage = decimal.Zero, //子訂單不顯示運費
                                TakebackFreightage = item.RenewTakebackFreightage,  //續租的運費要拆分計算，第一期的運費+後續的運費
                                TakebackFloorFee = item.RenewTakebackFloorFee,  //續租的樓層運費要拆分計算，第一期的樓層運費+後續的樓層運費
                                EN_Status = OrderDetail.EN_StatusList.Renting,  ////續租為進行中
                                EN_RenewStatus = OrderDetail.EN_RenewStatusList.Nothing,    //續租不續租，第一期續租的子訂單不用關顯示
                                EN_BuyType = detailObj.EN_BuyType,
                                SeatWidthAttrId = detailObj.SeatWidthAttrId
                            };
                            // For B users or Store-sourced orders, cost is 10% of the unit price,
                            // rounded half away from zero. Example: 1234 gives 123.4, so the cost
                            // is 123. For A users or Enterprise-sourced orders, cost is set only
                            // when the order is rented for Support, using the cost from
                            // GetRentalUnitPriceWithCost. Otherwise Cost is left unset.
                            if ((int)userObj.enType == (int)User.enTypeList.B || (int)orderMainObj.EN_Source == (int)OrderMain.EN_SourceList.Store)
                            {
                                // B端需要以依售價換算成成本
                                // 企業子訂單, 固定 1 折
                                newDetailObj.Cost = (int)Math.Round(item.UnitPrice * 0.1, MidpointRounding.AwayFromZero);
                            } else if ((int)userObj.enType == (int)User.enTypeList.A || (int)orderMainObj.EN_Source == (int)OrderMain.EN_SourceList.Enterprise) {
                                // A端手動改日期、加購、交貨後擇期退租，重租時用iRent租金當成本計算
                                if (orderMainObj.EN_RentedFor == OrderMain.EN_RentedForList.Support)
                                    newDetailObj.Cost = item.Cost;
                            }
                            // The saved new detail is used below, because the TransformTo.Renew
                            // helper needs it as mainOrderDetailId's counterpart.
                            newDetailObj = await _orderDetailRepo.AddAsync(newDetailObj, -userObj.Id);
                            // Marking the original RenewClose removes it from the Renting count
                            // that decides whether the original order is closed.
                            detailObj.EN_Status = OrderDetail.EN_StatusList.RenewClose;

                            #region 處理子訂單的「組合」& 「配件」狀態
                            // The helper gets the new detail, the id of the detail being renewed,
                            // and all details and products of the order. Any related details it
                            // puts into its create and update lists are saved right after.
                            TransformTo.Renew transformRenewOrderDetailStaus = new TransformTo.Renew
                            {
                                mainOrderDetailObj = newDetailObj,
                                renewedMainOrderDetailId = detailObj.Id,
                                ltDetailAll = ltDetailObj,
                                ltProductAll = ltProductObj,
                                ltCreateOrderDetails = new List<OrderDetail>(),
                                ltUpdateOrderDetails = new List<OrderDetail>()
                            };

                            // The helper is run once for each related buy type: Buy, Rent_Deposit
                            // and Service.
                            transformRenewOrderDetailStaus.GetProductRelationOrderDetails(OrderDetailEnum.BuyType.Buy);
                            transformRenewOrderDetailStaus.GetProductRelationOrderDetails(OrderDetailEnum.BuyType.Rent_Deposit);
                            transformRenewOrderDetailStaus.GetProductRelationOrderDetails(OrderDetailEnum.BuyType.Service);

                            // 建立關聯子訂單
                            if (transformRenewOrderDetailStaus.ltCreateOrderDetails.Count > 0)
                                await _orderDetailRepo.AddRangeAsync(transformRenewOrderDetailStaus.ltCreateOrderDetails, -userObj.Id);

                            // 更新關聯子訂單
                            if (transformRenewOrderDetailStaus.ltUpdateOrderDetails.Count > 0)
                                await _orderDetailRepo.UpdateRangeAsync(transformRenewOrderDetailStaus.ltUpdateOrderDetails, -userObj.Id);

                            //銷毀物件
                            transformRenewOrderDetailStaus = null;
                            #endregion
                            break;
                        case OrderDetail.EN_RenewStatusList.Return:

                            // Moving the detail to ReturnApply also takes it out of the Renting
                            // count.
                            detailObj.EN_Status = OrderDetail.EN_StatusList.ReturnApply;    //退租中

                            // 永久租期的明細以退租申請日作為結束日
                            if (detailObj.EndDate == OrderDetailEnum.PermanentEndDate)
                            {
                                //修改對應的OrderDetail資料
                                detailObj.EndDate = patchBody.ApplyDate.Value;
                            }

                            // Items on DisplayInStore orders go through recycling whatever their
                            // product's EN_Recovery value, and they also pull in ServiceChange
                            // relations below.
                            bool IgnoreRecoveryFilter = orderMainObj.EN_RentedFor == OrderMain.EN_RentedForList.DisplayInStore ? true : false;

                            var productObj = ltProductObj.FirstOrDefault(o => o.Id == item.ProductId);
                            // Products not marked recoverable (EN_Recovery not 1), or not found,
                            // get no recycle detail. The status change and fees still apply to
                            // them.
                            if (productObj != null && (IgnoreRecoveryFilter || productObj.EN_Recovery == 1))
                            {
                                long recycledId = -1;
                                // The stored detail's FreightTypeId picks the bed or the general
                                // recycle order. If the matching order was not created, the
                                // transaction fails.
                                if (detailObj.FreightTypeId == bedFreightTypeId)
                                {
                                    if (bedRecycleObj == null)
                                    {
                                        Debug.AppendLog($"品項為床，但無床的回收單!", isSaveToDB: true);
                                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.ASE_RecycleOrderNotFound);
                                    }
                                    recycledId = bedRecycleObj.Id;
                                }
                                else
                                {
                                    if (recycleObj == null)
                                    {
                                        Debug.AppendLog($"品項為一般品，但無一般品的出貨單!", isSaveToDB: true);
                                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.ASE_RecycleOrderNotFound);
                                    }
                                    recycledId = recycleObj.Id;
                                }

                                // The recycle detail records the root detail id through
                                // OriginalId, so returns of renewed rows trace back to the first
                                // rental.
                                await _recycleDetailRepo.AddAsync(new RecycleDetail
                                {
                                    RecycleId = recycledId,                             //原回收單
                                    OrderDetailId = detailObj.OriginalId == -1 ? detailObj.Id : detailObj.OriginalId,
                                    ParentProductId = detailObj.ParentProductId,
                                    ParentOrderDetailId = detailObj.ParentOrderDetailId,
                                    ProductId = detailObj.ProductId,
                                    Qty = detailObj.Qty,
                                    
                                }, -userObj.Id);

                                // 租客直租商品退租需要一併處理關聯商品
                                TransformTo.Recycle transformRecycleOrderDetailStaus = new TransformTo.Recycle
                                {
                                    productId = detailObj.ProductId,
                                    mainOrderDetailId = detailObj.Id,
                                    recycleMainId = recycledId,
                                    ltDetailAll = ltDetailObj,
                                    ltProductAll = ltProductObj,
                                    ltCreateRecycleDetails = new List<RecycleDetail>(),
                                    ltUpdateOrderDetails = new List<OrderDetail>(),
                                    IgnoreRecoveryFilter = IgnoreRecoveryFilter
                                };
                              
                                // The helper is run for Buy, Rent_Deposit and Service, and for
                                // ServiceChange only on DisplayInStore orders.
                                transformRecycleOrderDetailStaus.GetReturnRelationOrderDetails(OrderDetailEnum.BuyType.Buy);
                                transformRecycleOrderDetailStaus.GetReturnRelationOrderDetails(OrderDetailEnum.BuyType.Rent_Deposit);
                                transformRecycleOrderDetailStaus.GetReturnRelationOrderDetails(OrderDetailEnum.BuyType.Service);

                                if (IgnoreRecoveryFilter)
                                    transformRecycleOrderDetailStaus.GetReturnRelationOrderDetails(OrderDetailEnum.BuyType.ServiceChange);

                                // 主商品回收單子訂單
                                if (transformRecycleOrderDetailStaus.ltCreateRecycleDetails.Count > 0)
                                    await _recycleDetailRepo.AddRangeAsync(transformRecycleOrderDetailStaus.ltCreateRecycleDetails, -userObj.Id);

                                // 更新訂單子訂單
                                if (transformRecycleOrderDetailStaus.ltUpdateOrderDetails.Count > 0)
                                    await _orderDetailRepo.UpdateRangeAsync(transformRecycleOrderDetailStaus.ltUpdateOrderDetails, -userObj.Id);

                                //銷毀物件
                                transformRecycleOrderDetailStaus = null;
                            }

                            //建立退租運費費用
                            if (item.RenewTakebackFreightage != decimal.Zero)
                            {
                                // The fee belongs to the new renew order when one exists, else to
                                // the original order, and it is linked to the returned detail.
                                await _orderOtherRepo.AddAsync(new OrderOther
                                {
                                    OrderId = newOrderObj == null ? orderMainObj.Id : newOrderObj.Id,
                                    OrderDetailId= detailObj.Id,
                                    EN_Type = OrderOther.EN_TypeList.Fee,
                                    EN_BillingTarget = orderMainObj.EN_Source == (int)OrderMain.EN_SourceList.Enterprise ? (int)OrderOther.EN_BillingTargetList.B : (int)OrderOther.EN_BillingTargetList.C,
                                    Fee = item.RenewTakebackFreightage,
                                    Description = $"{orderMainObj.OrderNum} 退租加收運費: {detailObj.ProductName}",
                                    EN_PaymentStatus = OrderOther.EN_PaymentStatusList.NotYet,
                                    EN_ShippingMethod = OrderOther.EN_ShippingMethodList.System
                                }, -userObj.Id);
                            }

                            //建立退租樓層費用
                            if (item.RenewTakebackFloorFee != decimal.Zero)
                            {
                                await _orderOtherRepo.AddAsync(new OrderOther
                                {
                                    OrderId = newOrderObj == null ? orderMainObj.Id : newOrderObj.Id,
                                    OrderDetailId = detailObj.Id,
                                    EN_Type = OrderOther.EN_TypeList.Fee,
                                    EN_BillingTarget = orderMainObj.EN_Source == (int)OrderMain.EN_SourceList.Enterprise ? (int)OrderOther.EN_BillingTargetList.B : (int)OrderOther.EN_BillingTargetList.C,
                                    Fee = item.RenewTakebackFloorFee,
                                    FloorFee= item.RenewTakebackFloorFee,
                                    Description = $"{orderMainObj.OrderNum} 退租加收樓層運費: {detailObj.ProductName}",
                                    EN_PaymentStatus = (int)OrderOther.EN_PaymentStatusList.NotYet,
                                    EN_ShippingMethod = (int)OrderOther.EN_ShippingMethodList.System
                                }, -userObj.Id);
                            }
                            break;
                    }

                    // Every requested detail, whatever its status, takes the client's renew choice
                    // before it is queued for the batch update.
                    detailObj.EN_RenewStatus = item.EN_RenewStatus;
                    Debug.AppendLog(JsonHelper.ToJson(detailObj), isSaveToDB: true);

                    ltUpdateDetail.Add(detailObj);
                }
                // The original details are saved once, after all new rows exist, so the Renting
                // count below sees their new statuses.
                await _orderDetailRepo.UpdateRangeAsync(ltUpdateDetail, -userObj.Id);  //外層迴圈須統一更新
                Debug.AppendLog("子訂單 e", isSaveToDB: true);

                // 處理金流訂單更改
                if (newOrderObj != null && newOrderObj.EN_PayMethod == OrderMain.EN_PayMethodList.CreditCard)
                {
                    // Receipts stored under the negated id of the original order are moved to the
                    // new order. If any exist, the new order is marked as paid Success.
                    var receiptObjs = await _orderReceiptRepo.Where(r => r.DeleteDatetime == null && r.OrderId == -orderMainObj.Id).ToListAsync();
                    if (receiptObjs.Count > 0)
                    {
                        foreach (var receipt in receiptObjs)
                            receipt.OrderId = newOrderObj.Id;

                        await _orderReceiptRepo.UpdateRangeAsync(receiptObjs, -userObj.Id);

                        newOrderObj.EN_PaymentStatus = (int)OrderMain.EN_PaymentStatusList.Success;
                        await _orderMainRepo.UpdateAsync(newOrderObj, -userObj.Id);
                    }
                }

                Debug.AppendLog("檢查是否全部轉續租或歸還 S", isSaveToDB: true);

                // Runs inside the same transaction after the batch update. It counts the original
                // order's details still Renting, so the order is closed only when every renting
                // detail was renewed or returned, here or earlier.
                var filterObj = _orderDetailRepo.ReadOnly().Where(d => d.OrderId == orderMainObj.Id && d.DeleteDatetime == null && d.EN_Status == OrderDetail.EN_StatusList.Renting);
                // The generated SQL of the count query is logged for tracing.
                Debug.AppendLog(filterObj.ToQueryString(), isSaveToDB: true);
                if ((await filterObj.CountAsync()) == 0)  //下一期沒有進行中的租賃訂單, 原訂單可以直接結案
                {
                    Debug.AppendLog($"Close Main, {orderMainObj.OrderNum}", isSaveToDB: true);
                    // The original order is set to Finish and saved inside the same transaction,
                    // so it closes only if everything else commits.
                    orderMainObj.EN_Status = (int)OrderMain.EN_StatusList.Finish;
                    Debug.AppendLog(JsonHelper.ToJson(orderMainObj), isSaveToDB: true);
                    await _orderMainRepo.UpdateAsync(orderMainObj, -userObj.Id);
                }
                Debug.AppendLog("檢查是否全部轉續租或歸還 E", isSaveToDB: true);

                // Commits all writes. Without this call, disposing the scope rolls everything
                // back.
                transaction.Complete();
            }
            catch (Exception ex)
            {
                // The original message goes only to errMsg and the log; the client sees only
                // DatabaseError.
                errMsg = ex.Message;
                Debug.AppendLog(ex.ToString(), isSaveToDB: true);
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.DatabaseError);
            }

            // On success the response is an empty 200 with no order data.
            return Ok();
        }
    }
}
