/*
 * Reads and writes rental orders and their parts through one repository per entity: order mains,
 * detail lines, addresses, receipts, payment records, contracts and packing slips. Most queries
 * skip rows whose DeleteDatetime is set, and lookups that must find a row go through the
 * CheckAndGet methods, which throw a NotFound CustomException. CreateDetail stores a main line
 * plus the relation lines built for it and then has the freight service recompute freightage.
 * AppendOrderDetail runs CreateDetail inside a transaction and files the new lines onto packing
 * slips by start date. Address rows become DeliveryObj and InvoiceObj models, with invoice
 * settings taken from the order main.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using static ZendeVio.Core.Models.Order;
using static ZendeVio.Core.Models.OrderDetail.Input;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using static ZendeVio.Core.Enums.Order;
using static ZendeVio.Core.Enums.OrderDetail;
using static ZendeVio.Core.Enums.User;
using OrderDetail = ZendeVio.Core.Entities.OrderDetail;
using OrderAddress = ZendeVio.Core.Entities.OrderAddress;
using User = ZendeVio.Core.Entities.User;
using ProductMain = ZendeVio.Core.Entities.ProductMain;
using Create = ZendeVio.Core.Models.OrderDetail.Input.Create;
using OrderMain = ZendeVio.Core.Entities.OrderMain;
using OrderOther = ZendeVio.Core.Entities.OrderOther;

namespace ZendeVio.Core.Services
{
    /// <summary>
    /// Holds no state of its own beyond the injected services, so every method works only on what
    /// the repositories and services return for the call.
    /// </summary>
    public class OrderService : IOrderService
    {
        /// <summary>
        /// One repository per order-related entity, plus the packing repositories that
        /// AppendOrderDetail writes slips into.
        /// </summary>
        private readonly IRepository<OrderMain> _orderMainRepo;
        private readonly IRepository<OrderAddress> _orderAddressRepo;
        private readonly IRepository<OrderDetail> _orderDetailRepo;
        private readonly IRepository<OrderOther> _orderOtherRepo;
        private readonly IRepository<OrderReceipt> _orderReceiptRepo;
        private readonly IRepository<OrderPaymentRecord> _orderPaymentRecordRepo;
        private readonly IRepository<OrderContract> _orderContractRepo;
        /// <summary>
        /// Product data supplies cost, name, code, image and freight type for new lines, along with
        /// the relation list used to build accessory and add-on lines.
        /// </summary>
        private readonly IProductService _productService;
        private readonly IFreightService _freightService;
        private readonly IUserService _userService;
        private readonly ISysConfigService _sysConfigService;
        private readonly IRepository<PackingMain> _packingMainRepo;
        private readonly IRepository<PackingDetail> _packingDetailRepo;
        /// <summary>
        /// Issues the PackingNum for each packing slip that AppendOrderDetail creates.
        /// </summary>
        private readonly ISequenceService _sequenceService;

        /// <summary>
        /// Only stores the injected dependencies; no query runs until a method is called.
        /// </summary>
        public OrderService(
            IRepository<OrderMain> orderMainRepo,
            IRepository<OrderAddress> orderAddressRepo,
            IRepository<OrderDetail> orderDetailRepo,
            IRepository<OrderOther> orderOtherRepo,
            IRepository<OrderReceipt> orderReceiptRepo,
            IRepository<OrderPaymentRecord> orderPaymentRecordRepo,
            IRepository<OrderContract> orderContractRepo,
            IProductService productService,
            IFreightService freightService,
            IUserService userService,
            ISysConfigService sysConfigService,
            IRepository<PackingMain> packingMainRepo,
            IRepository<PackingDetail> packingDetailRepo,
            ISequenceService sequenceService
            ) : base()
        {
            _orderMainRepo = orderMainRepo;
            _orderAddressRepo = orderAddressRepo;
            _orderDetailRepo = orderDetailRepo;
            _orderOtherRepo = orderOtherRepo;
            _orderReceiptRepo = orderReceiptRepo;
            _orderPaymentRecordRepo = orderPaymentRecordRepo;
            _orderContractRepo = orderContractRepo;
            _productService = productService;
            _freightService = freightService;
            _userService = userService;
            _sysConfigService = sysConfigService;
            _packingMainRepo = packingMainRepo;
            _packingDetailRepo = packingDetailRepo;
            _sequenceService = sequenceService;
        }

        /// <summary>
        /// 取得訂單主檔，若不存在拋出異常.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        /// <exception cref="CustomException{ApiStatus}"></exception>
        public async Task<OrderMain> CheckAndGetOrderMain(long id)
        {
            // A soft-deleted order counts as missing, so callers get NotFound for it just as for
            // an unknown id.
            OrderMain? orderObj = await _orderMainRepo.ReadOnly()
                .FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (orderObj == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            return orderObj;
        }

        /// <summary>
        /// 取得訂單細項，若不存在拋出異常.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        /// <exception cref="CustomException{ApiStatus}"></exception>
        public async Task<OrderDetail> CheckAndGetOrderDetail(long id)
        {
            // Same rule as CheckAndGetOrderMain: a soft-deleted line is treated as not found.
            OrderDetail? detailObj = await _orderDetailRepo.ReadOnly()
                .FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (detailObj == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            return detailObj;
        }

        public async Task<List<OrderDetail>> GetOrderDetails(long orderId)
        {
            // Orders lines by rental period first and then by name, so lines sharing a start date
            // stay together and sort by end date.
            return await _orderDetailRepo.ReadOnly()
                .Where(r => r.OrderId == orderId && r.DeleteDatetime == null)
                .OrderBy(o => o.StartDate)
                .ThenBy(o => o.EndDate)
                .ThenBy(o => o.ProductName)
                .ToListAsync();
        }

        public async Task<List<OrderOther>> GetOrderOthers(long orderId)
        {
            // Sorting by Id gives insertion order, which assumes Ids grow as rows are added.
            return await _orderOtherRepo.ReadOnly()
                .Where(r => r.OrderId == orderId && r.DeleteDatetime == null)
                .OrderBy(o => o.Id)
                .ToListAsync();
        }

        public async Task<List<OrderReceipt>> GetOrderReceipts(long orderId)
        {
            // Newest receipt first, by CreateDatetime.
            return await _orderReceiptRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && r.OrderId == orderId)
                .OrderByDescending(x => x.CreateDatetime)
                .ToListAsync();
        }

        public async Task<List<OrderReceipt>> GetOrderReceipts(List<long> orderIds)
        {
            // Contains is turned into an IN list over the given ids; an empty list gives an empty
            // result, and receipts of all the orders come back in one list sorted newest first.
            return await _orderReceiptRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && orderIds.Contains(r.OrderId))
                .OrderByDescending(x => x.CreateDatetime)
                .ToListAsync();
        }

        public async Task<List<OrderPaymentRecord>> GetOrderPaymentRecords(long orderId)
        {
            // Newest payment record first, by CreateDatetime.
            return await _orderPaymentRecordRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && r.OrderId == orderId)
                .OrderByDescending(x => x.CreateDatetime)
                .ToListAsync();
        }

        public async Task<List<OrderPaymentRecord>> GetOrderPaymentRecords(List<long> orderIds)
        {
            // Batch form of the single-order query; one list is returned for all ids, not grouped
            // by order.
            return await _orderPaymentRecordRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && orderIds.Contains(r.OrderId))
                .OrderByDescending(x => x.CreateDatetime)
                .ToListAsync();
        }

        public async Task<List<OrderContract>> GetOrderContracts(long orderId)
        {
            // Newest contract first, by CreateDatetime.
            return await _orderContractRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && r.OrderId == orderId)
                .OrderByDescending(x => x.CreateDatetime)
                .ToListAsync();
        }

        public async Task<List<OrderContract>> GetOrderContracts(List<long> orderIds)
        {
            // Batch form; an empty id list matches no contracts.
            return await _orderContractRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && orderIds.Contains(r.OrderId))
                .OrderByDescending(x => x.CreateDatetime)
                .ToListAsync();
        }

        /// <summary>
        /// 找出狀態是【已付款、配送中】的所有訂單細項，【排除】同一張訂單.
        /// </summary>
        /// <param name="productMainIds"></param>
        /// <param name="excludeOrderId"></param>
        /// <returns></returns>
        public async Task<List<OrderDetail>> GetReservedOrderDetails(List<long> productMainIds, long excludeOrderId = -1)
        {
            // A line counts as reserved only while its status is 待出貨 or 出貨準備中 and both the line
            // and its order main are not soft-deleted. The join serves only to apply the
            // order-level filter; it projects back to the detail, so each line appears at most
            // once per matching main. An excludeOrderId of -1 turns the exclusion off; any other
            // value leaves that order's lines out, for example when checking stock for an order
            // that is being edited.
            return await _orderDetailRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null
                    && (r.EN_Status == (int)Enums.OrderDetail.Status.待出貨 || r.EN_Status == (int)Enums.OrderDetail.Status.出貨準備中)
                    && productMainIds.Contains(r.ProductId))
                .Join(
                    _orderMainRepo.ReadOnly()
                        .Where(r => r.DeleteDatetime == null
                            && (excludeOrderId == -1 || r.Id != excludeOrderId)),
                    detail => detail.OrderId,
                    main => main.Id,
                    (_detail, _main) => _detail
                ).ToListAsync();
        }

        /// <summary>
        /// 檢查訂單細項是否都已取消，是則主檔也改為未出貨.
        /// </summary>
        /// <param name="orderMainObj"></param>
        /// <returns></returns>
        public async Task CheckAndChangeMainToDelivered(OrderMain orderMainObj, long modifierId)
        {
            // Reads without ReadOnly and includes every non-deleted line of the order, whatever
            // its status.
            List<OrderDetail> details = await _orderDetailRepo
                .Where(r => r.DeleteDatetime == null && r.OrderId == orderMainObj.Id)
                .ToListAsync();
            // Fires when no line has a status other than 訂單中止. That also holds when the order has
            // no lines at all, since the count is then 0. Mains already marked 已出貨 or 訂單中止 are
            // left alone, so a repeat call does not write again.
            if (details.Count(o => o.EN_Status != (int)Enums.OrderDetail.Status.訂單中止) == 0
                && orderMainObj.EN_Status != (int)Enums.OrderMain.Status.已出貨
                && orderMainObj.EN_Status != (int)Enums.OrderMain.Status.訂單中止)
            {
                orderMainObj.EN_Status = (int)Enums.OrderMain.Status.已出貨;
                await _orderMainRepo.UpdateAsync(orderMainObj, modifierId);
                Velvevio.Debug.AppendLog($">>UPDATE ORDER MAIN<< {JsonHelper.ToJson(orderMainObj)}", true);
            }
            // Checked on its own after the first block. The two cannot both apply: the first needs
            // every line to be 訂單中止, while this one needs at least one line in 轉退租. Any 轉退租 line
            // moves the main to 待結案, whatever its current status.
            if (details.Count(o => o.EN_Status == (int)Enums.OrderDetail.Status.轉退租) > 0)
            {
                orderMainObj.EN_Status = (int)Enums.OrderMain.Status.待結案;
                await _orderMainRepo.UpdateAsync(orderMainObj, modifierId);
                Velvevio.Debug.AppendLog($">>UPDATE ORDER MAIN<< {JsonHelper.ToJson(orderMainObj)}", true);
            }
        }

        /// <summary>
        /// 訂單追加細項：新增細項（CreateDetail）並依起租日放入出貨單.
        /// </summary>
        public async Task<(List<OrderDetail> details, List<PackingMain> packages)> AppendOrderDetail(Create postBody, long modifierId)
        {
            // The new lines are written in the same transaction, so a refused append leaves none behind.
            using var tran = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeAsyncFlowOption.Enabled);
            // CreateDetail validates the request, stores the main and relation lines and
            // recomputes freightage, all inside the scope opened above.
            var list = await CreateDetail(postBody, modifierId);
            // Reloaded here because CreateDetail does not return the main, and slip lookups need
            // its Id.
            var mainObj = await CheckAndGetOrderMain(postBody.OrderId);
            var ltPackingMain = new List<PackingMain>();
            // Lines whose FreightTypeId equals this configured id are treated as bed lines and go
            // onto a slip with Is_CarryBed set.
            var bedFreightTypeId = await _sysConfigService.GetBedFreightTypeId();

            // Top-level lines are filed by start date; each date gets one ordinary slip and, when it
            // has a bed line, one bed slip. A slip already past 出貨準備中 cannot take new lines.
            foreach (var dateObj in list.Where(o => o.ParentProductId == -1).GroupBy(o => o.StartDate.Value).OrderBy(g => g.Key))
            {
                // Packing lines are collected per start date and written in one AddRangeAsync
                // after that date's loop.
                var ltDetails = new List<PackingDetail>();
                // Within a date, lines are handled in product-name order, so packing detail rows
                // are added in that order.
                foreach (var orderDetail in dateObj.OrderBy(o => o.ProductName))
                {
                    // For example, with two top-level lines on one date, one of them a bed, the
                    // date gets a 是 slip and a 否 slip.
                    var enCarryBed = orderDetail.FreightTypeId == bedFreightTypeId ? Enums.Packing.CarryBed.是 : Enums.Packing.CarryBed.否;
                    // Slips created or found earlier in this call are checked first, so two lines
                    // with the same date and bed flag share one slip. Only after that is the
                    // database searched for an existing 租賃 slip of this order.
                    var packingMain = ltPackingMain.FirstOrDefault(o => o.ScheduleDate == dateObj.Key && o.Is_CarryBed == (int)enCarryBed)
                        ?? await _packingMainRepo.FirstOrDefaultAsync(r => r.DeleteDatetime == null && r.OrderMainId == mainObj.Id
                            && r.EN_Type == (int)Enums.Packing.Type.租賃 && r.ScheduleDate == dateObj.Key && r.Is_CarryBed == (int)enCarryBed);
                    // A new slip starts at 待出貨 and gets the next Packing sequence number.
                    if (packingMain == null)
                    {
                        packingMain = await _packingMainRepo.AddAsync(new PackingMain()
                        {
                            EN_Type = (int)Enums.Packing.Type.租賃,
                            OrderMainId = mainObj.Id,
                            PackingNum = await _sequenceService.GetNum(Enums.Sequence.Type.Packing, modifierId),
                            ScheduleDate = dateObj.Key,
                            EN_Status = (int)Enums.Packing.Status.待出貨,
                            Is_CarryBed = (int)enCarryBed,
                            Memo = "訂單追加細項"
                        }, modifierId);
                    }
                    else if (packingMain.EN_Status > (int)Enums.Packing.Status.出貨準備中)
                    {
                        // Relies on the enum order of Packing.Status: any status after 出貨準備中 means
                        // the slip is past the point of accepting lines. The exception leaves
                        // before tran.Complete, so the scope is disposed uncompleted and the lines
                        // CreateDetail stored are rolled back.
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.OrderDetailAppendShipped);
                    }
                    // Each slip is returned once, even when several lines land on it.
                    if (!ltPackingMain.Contains(packingMain)) ltPackingMain.Add(packingMain);

                    // The line and its accessories go on the same slip and wait for shipping.
                    foreach (var o in list.Where(o => o == orderDetail || o.ParentOrderDetailId == orderDetail.Id))
                    {
                        // Set only in memory here; the status reaches the database through
                        // UpdateRangeAsync after the loop. Matching on ParentOrderDetailId uses
                        // the Id the main line received when CreateDetail stored it.
                        o.EN_Status = (int)Enums.OrderDetail.Status.待出貨;
                        ltDetails.Add(new PackingDetail
                        {
                            PackingId = packingMain.Id,
                            OrderDetailId = o.Id,
                            ProductId = o.ProductId,
                            Qty = o.Qty,
                            ParentProductId = o.ParentProductId,
                            ParentOrderDetailId = o.ParentOrderDetailId
                        });
                    }
                }
                // Runs once per start date, even when the date has no lines to add; an empty list
                // is passed through as is.
                await _packingDetailRepo.AddRangeAsync(ltDetails, modifierId);
            }
            // Saves the 待出貨 status on every line that was placed on a slip. Lines not reached in
            // the loop are saved unchanged.
            await _orderDetailRepo.UpdateRangeAsync(list, modifierId);
            // Only reached when every slip accepted its lines, so the lines and slips are
            // committed together.
            tran.Complete();

            return (list, ltPackingMain);
        }

        /// <summary>
        /// 新增訂單細項，內容有變動注意同時異動「RenewStatus」方法.
        /// </summary>
        /// <param name="postBody"></param>
        /// <param name="modifierId"></param>
        /// <exception cref="CustomException{ApiStatus}"></exception>
        public async Task<List<OrderDetail>> CreateDetail(Create postBody, long modifierId)
        {
            // The main line is added first, followed by any relation lines.
            List<OrderDetail> ltRes = new();
            // Throws NotFound when the order is missing or soft-deleted.
            OrderMain? mainObj = await CheckAndGetOrderMain(postBody.OrderId);
            if (mainObj != null)
            {
                // A null SeatWidthAttrId is compared as -1 on both sides, so two requests without
                // a seat width count as the same variant.
                long postSeatWidthAttrId = postBody.SeatWidthAttrId.GetValueOrDefault(-1);
                // Looks for a live top-level line of the same product, variant and exact start and
                // end dates. Lines in 訂單中止, 已結案, 強制終止 or 未成立 are ignored, so a product can be
                // ordered again after an earlier line for it has ended.
                OrderDetail? p = await _orderDetailRepo.ReadOnly()
                    .FirstOrDefaultAsync(r =>
                        r.DeleteDatetime == null
                        && r.OrderId == postBody.OrderId
                        && r.ProductId == postBody.ProductId
                        && r.ParentProductId == -1
                        && (r.SeatWidthAttrId ?? -1) == postSeatWidthAttrId
                        && r.StartDate == postBody.StartDate
                        && r.EndDate == postBody.EndDate
                        && r.EN_Status != (int)Enums.OrderDetail.Status.訂單中止
                        && r.EN_Status != (int)Enums.OrderDetail.Status.已結案
                        && r.EN_Status != (int)Enums.OrderDetail.Status.強制終止
                        && r.EN_Status != (int)Enums.OrderDetail.Status.未成立
                        );
                if (p != null)
                {
                    Velvevio.Debug.AppendLog($"CreateDetail: Duplicate detail exists, OrderDetailId={p.Id}", true);
                    // Thrown before anything is written, so a duplicate request stores nothing.
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.OrderDetailDuplicate);
                }

                // The customer's user Type decides below how Cost is filled.
                User? userObj = await _userService.GetOne(mainObj.UserId);
                if (userObj == null)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                }

                // The product is looked up for the order's OwnerStoreId, and NotFound is thrown
                // when nothing is returned for that store.
                ProductMain? productObj = await _productService.GetOne(postBody.ProductId, mainObj.OwnerStoreId);
                if (productObj == null)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                }

                OrderDetail orderDetailObj = new();
                // The fields assigned below overwrite whatever this copy puts into them.
                ConvertHelper.Reflection(orderDetailObj, postBody);
                // For this user type, Cost is 10% of UnitPrice rounded half away from zero; for
                // example, 1,235 becomes 123.5, which rounds to 124.
                if (userObj.Type == (int)Enums.User.Type.通路轉介)
                {
                    // 配對窗口之商城供應商，產品出租成本
                    orderDetailObj.Cost = (int)Math.Round(orderDetailObj.UnitPrice * 0.1, MidpointRounding.AwayFromZero);
                }
                else if (userObj.Type == (int)Enums.User.Type.通路 && mainObj.EN_RentedFor == (int)Enums.OrderMain.RentedFor.門市展示)
                {
                    // 訂單承租對象是自己，商品出租價格計算後的成本
                    if (orderDetailObj.EN_PeriodType == (int)Enums.OrderDetail.PeriodType.週租)
                    {
                        // Weekly and monthly lines take the product's matching cost; any other
                        // period type leaves Cost as it stands.
                        orderDetailObj.Cost = productObj.WeeklyCost;
                    }
                    else if (orderDetailObj.EN_PeriodType == (int)Enums.OrderDetail.PeriodType.月租)
                    {
                        orderDetailObj.Cost = productObj.MonthlyCost;
                    }
                }
                // OriginalId and ParentProductId of -1 mark a new top-level line.
                // AppendOrderDetail and the duplicate check above both pick top-level lines by
                // ParentProductId == -1.
                orderDetailObj.OriginalId = -1;
                orderDetailObj.ParentProductId = -1;
                orderDetailObj.ProductCode = productObj.ProductCode;
                orderDetailObj.ProductName = productObj.Name;
                orderDetailObj.CoverImage = productObj.CoverImage;
                orderDetailObj.FreightTypeId = productObj.FreightTypeId;
                // Refund and freight amounts start at 0; UpdateOrderDetailsFreightage is called
                // after the lines are stored.
                orderDetailObj.DepositRefund = 0;
                orderDetailObj.DeliveryFreightage = 0;
                orderDetailObj.TakebackFreightage = 0;
                // A new line starts with its renew status unconfirmed, and its buy type marks it
                // as the main product of a rental.
                orderDetailObj.EN_RenewStatus = (int)Enums.OrderDetail.RenewStatus.未確認;
                orderDetailObj.EN_BuyType = (int)Enums.OrderDetail.BuyType.租借_主產品;
                // For imported orders the line is marked as already paid. For other sources,
                // EN_ShipPlace and EN_Status keep whatever the copy from postBody set.
                if (mainObj.EN_Source == (int)Enums.OrderMain.Source.匯入)
                {
                    // 後台手動匯入訂單，商品寄送方式預設「到宅」
                    orderDetailObj.EN_ShipPlace = (int)Enums.OrderDetail.ShipPlace.renrabex;
                    // 已付款
                    orderDetailObj.EN_Status = (int)Enums.OrderDetail.Status.待出貨;
                }
                // The line is stored here so it has an Id before the relation lines, which are
                // built with it as MainOrderDetailObj, are created.
                await _orderDetailRepo.AddAsync(orderDetailObj, modifierId);

                // Passed to the relation builder together with the product's full relation list
                // for the order's store.
                long wheelchairCateId = await _sysConfigService.GetCateId_Wheelchair();
                var productRelationList = await _productService.GetProductRelationList(postBody.ProductId, mainObj.OwnerStoreId);

                // 1.取得關聯產品細項-贈品+配件+配套+耗材
                // 2.取得-附加服務細項
                // 3.取得-加購品細項
                Models.OrderDetail.TransformTo.Create createOutput = new()
                {
                    OrderMainObj = mainObj,
                    MainOrderDetailObj = orderDetailObj,
                    WheelchairCateId = wheelchairCateId,
                    ltRelationsAll = productRelationList,
                    ltRelationsGifts = postBody.ltRelationsGifts,
                    ltRelationsBundles = postBody.ltRelationsBundles,
                    ltRelationsSupplies = postBody.ltRelationsSupplies,
                    ltRelationsAdditions = postBody.ltRelationsAdditions
                };
                // GetRelationOrderDetails may return null, and both uses below check for it.
                List<OrderDetail>? ltRelationOrderDetails = createOutput.GetRelationOrderDetails();
                if (ltRelationOrderDetails != null)
                {
                    // Relation lines are stored in one batch after the main line.
                    await _orderDetailRepo.AddRangeAsync(ltRelationOrderDetails, modifierId);
                }

                // Called once, after the main line and its relation lines are stored.
                await _freightService.UpdateOrderDetailsFreightage(mainObj, modifierId);

                // 一次回傳全部明細，附帶本次新増的關聯訂單細項
                ltRes.Add(orderDetailObj);
                if (ltRelationOrderDetails != null)
                {
                    ltRes.AddRange(ltRelationOrderDetails);
                }
            }
            return ltRes;
        }

        /// <summary>
        /// Returns the group order with the lowest Id, or null when none matches.
        /// </summary>
        public async Task<OrderMain?> GetMasterOrderMain(string fullOrderNum)
        {
            return (await GetGroupOrderMains(fullOrderNum)).FirstOrDefault();
        }

        public async Task<List<OrderMain>> GetGroupOrderMains(string fullOrderNum)
        {
            // Anything after the first '#' is dropped. For example, "A1001#2" becomes "A1001", and
            // the query then matches "A1001" together with every "A1001#..." order.
            string orderNum = fullOrderNum;
            if (fullOrderNum.Contains('#'))
                orderNum = fullOrderNum.Split('#')[0];
        
            // Keeping the '#' in the prefix stops "A10010" from matching "A1001".
            string orderPrefix = orderNum + "#";
            // Sorted by Id, so the base order comes first when it was stored before its '#'
            // orders.
            return await _orderMainRepo.Where(r => 
                    r.DeleteDatetime == null
                    && (r.OrderNum == orderNum || r.OrderNum.StartsWith(orderPrefix)))
                .OrderBy(r => r.Id)
                .ToListAsync();
        }

        /// <summary>
        /// Builds two unsaved entities, one 出貨 and one 回收, filled with the same contact and address
        /// fields. The caller has to store them.
        /// </summary>
        public List<OrderAddress> CreateDeliveryAddress(DeliveryObj postBody)
        {
            List<OrderAddress> entities = new List<OrderAddress>
            {
                // #訂單地址-送貨
                new OrderAddress
                {
                    OrderId = postBody.OrderId,
                    EN_Type = (int)Enums.OrderAddress.Type.出貨,
                    Receiver = postBody.Receiver,
                    Mobile = postBody.Mobile,
                    Phone = postBody.Phone,
                    StoreId = postBody.StoreId,
                    ZipCode = postBody.ZipCode,
                    County = postBody.County,
                    City = postBody.City,
                    Address = postBody.Address,
                    FreightAreaId = postBody.FreightAreaId,
                    EN_Elevator = postBody.EN_Elevator,
                    Floor = postBody.Floor
                },

                // #訂單地址-收貨
                new OrderAddress
                {
                    OrderId = postBody.OrderId,
                    EN_Type = (int)Enums.OrderAddress.Type.回收,
                    Receiver = postBody.Receiver,
                    Mobile = postBody.Mobile,
                    Phone = postBody.Phone,
                    StoreId = postBody.StoreId,
                    ZipCode = postBody.ZipCode,
                    County = postBody.County,
                    City = postBody.City,
                    Address = postBody.Address,
                    FreightAreaId = postBody.FreightAreaId,
                    EN_Elevator = postBody.EN_Elevator,
                    Floor = postBody.Floor
                }
            };

            return entities;
        }

        public async Task<List<OrderAddress>> GetOrderAddressList(long orderId)
        {
            // Returns every live address of the order, of any type, in no set order.
            return await _orderAddressRepo.Where(r => r.DeleteDatetime == null && r.OrderId == orderId).ToListAsync();
        }

        public async Task<OrderAddress?> GetOrderAddress(long orderId, Enums.OrderAddress.Type enType)
        {
            // Returns the first live address of the given type, with no ordering applied, or null
            // when there is none.
            return await _orderAddressRepo.FirstOrDefaultAsync(r => r.DeleteDatetime == null && r.OrderId == orderId && r.EN_Type == (int)enType);
        }

        public async Task<OrderAddress?> GetOrderAddress(long addressId)
        {
            return await _orderAddressRepo.FirstOrDefaultAsync(r => r.DeleteDatetime == null && r.Id == addressId);
        }

        public IQueryable<long> GetAddressOrderIds(string keyword)
        {
            // When keyword is empty no query is built and null is returned, so callers have to
            // check before composing it.
            IQueryable<long> addressOrderIds = null!;
            if (keyword.Length > 0)
            {
                // Matches, ignoring case, the trimmed keyword inside the receiver, county, city or
                // address. The result stays a query of order ids, so callers can embed it in a
                // larger query; an order appears once for each matching address.
                addressOrderIds = _orderAddressRepo.ReadOnly()
                    .Where(r => r.DeleteDatetime == null
                        && (r.Receiver.ToLower().Contains(keyword.Trim().ToLower()) 
                        || r.County.ToLower().Contains(keyword.Trim().ToLower())
                        || r.City.ToLower().Contains(keyword.Trim().ToLower())
                        || r.Address.ToLower().Contains(keyword.Trim().ToLower())))
                    .Select(r => r.OrderId);
            }

            return addressOrderIds;
        }

        public async Task<DeliveryObj> GetDeliveryObj(long orderId, Enums.OrderAddress.Type enType)
        {
            // A missing address does not throw; ConvertToDeliveryObj then returns an empty
            // DeliveryObj.
            OrderAddress? entity = await _orderAddressRepo.ReadOnly()
                .FirstOrDefaultAsync(r => r.OrderId == orderId
                    && r.DeleteDatetime == null
                    && r.EN_Type == (int)enType);

            return ConvertToDeliveryObj(entity);
        }

        public async Task<DeliveryObj> GetDeliveryObj(long addressId)
        {
            OrderAddress? entity = await _orderAddressRepo.ReadOnly()
                .FirstOrDefaultAsync(r => r.Id == addressId && r.DeleteDatetime == null);

            return ConvertToDeliveryObj(entity);
        }

        /// <summary>
        /// With a null entity the result is a new, unfilled DeliveryObj rather than null.
        /// </summary>
        public DeliveryObj ConvertToDeliveryObj(OrderAddress? entity)
        {
            DeliveryObj deliveryObj = new();
            if (entity != null)
            {
                ConvertHelper.Reflection(deliveryObj, entity);
            }
            return deliveryObj;
        }

        public async Task<InvoiceObj> GetInvoiceObj(long orderId)
        {
            // Unlike GetDeliveryObj, this overload throws NotFound when the order itself is
            // missing.
            OrderMain orderObj = await CheckAndGetOrderMain(orderId);
            return await GetInvoiceObj(orderObj);
        }

        public async Task<InvoiceObj> GetInvoiceObj(OrderMain orderObj)
        {
            // The invoice address is the order's live address row of type 發票, and it may be
            // absent.
            OrderAddress? entity = await _orderAddressRepo.ReadOnly()
                .FirstOrDefaultAsync(r => r.OrderId == orderObj.Id && r.DeleteDatetime == null && r.EN_Type == (int)Enums.OrderAddress.Type.發票);

            return ConvertToInvoiceObj(orderObj, entity);
        }

        public InvoiceObj ConvertToInvoiceObj(OrderMain orderObj, OrderAddress? entity)
        {
            // Address fields are copied first. The invoice type, tax number, title, bill type and
            // mobile barcode always come from the order main, even when no address row exists.
            InvoiceObj invoiceObj = new();
            if (entity != null)
            {
                ConvertHelper.Reflection(invoiceObj, entity);
            }
            invoiceObj.EN_InvoiceType = orderObj.EN_InvoiceType;
            invoiceObj.InvoiceTaxNo = orderObj.InvoiceTaxNo;
            invoiceObj.InvoiceTitle = orderObj.InvoiceTitle;
            invoiceObj.EN_BillType = orderObj.EN_BillType;
            invoiceObj.MobileBarcode = orderObj.MobileBarcode;
            return invoiceObj;
        }

        public async Task MergeOrAddDisplayDetail(OrderDetail subObj, long modifierId)
        {
            // A line matches on order, product, seat width, buy type and parent line. When several
            // rows match, the one with the lowest Id receives the quantity.
            var existing = await _orderDetailRepo.Where(r => r.DeleteDatetime == null
                                                        && r.OrderId == subObj.OrderId
                                                        && r.ProductId == subObj.ProductId
                                                        && r.SeatWidthAttrId == subObj.SeatWidthAttrId
                                                        && r.EN_BuyType == subObj.EN_BuyType
                                                        && r.ParentOrderDetailId == subObj.ParentOrderDetailId)
                                                 .OrderBy(r => r.Id)
                                                 .FirstOrDefaultAsync();
            if (existing != null)
            {
                // For example, an existing Qty of 2 merged with a subObj Qty of 3 becomes 5, and
                // subObj itself is not stored.
                existing.Qty += subObj.Qty;
                await _orderDetailRepo.UpdateAsync(existing, modifierId);
            }
            else
            {
                // When no line matches, subObj is stored as a new row unchanged.
                await _orderDetailRepo.AddAsync(subObj, modifierId);
            }
        }
    }
}
