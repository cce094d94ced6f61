/*
 * Records rent-to-sale conversions for stock items and, on creation, closes out the rental order
 * that the item came from. Get returns the stock together with its conversion form, or a blank
 * form if there is no record, and Update patches an existing record. Create runs inside one
 * ambient transaction: it adds the record, confirms QC on the stock with status 5150 (linked
 * claim), then calls CloseRelatedOrder. CloseRelatedOrder loads every order in the group that
 * shares the order number and decides, line by line, which lines can end as recycled (9999). It
 * writes those lines back and marks a group order 800 once none of its loaded lines remain open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Helpers;
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.RentToSale;
using ZendeVio.Core.Entities;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using static ZendeVio.Core.Models.Stock.Input;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace ZendeVio.Admin.WebApi
{
    [AdminAuthorizeFilter(Code.輔具_庫存管理, Code.訂單_訂單管理, Code.訂單_出貨管理)]
    public class RentToSaleController : BaseApiController
    {
        /// <summary>
        /// Repositories for the conversion record, stock, order header, order line, line-to-stock
        /// link and product, plus the admin, stock and order services; the constructor only stores
        /// the injected instances.
        /// </summary>
        private readonly IRepository<RentToSale> _rentToSaleRepo;
        private readonly IRepository<Stock> _stockRepo;
        private readonly IRepository<OrderMain> _orderMainRepo;
        private readonly IRepository<OrderDetail> _orderDetailRepo;
        private readonly IRepository<OrderDetailStock> _orderDetailStockRepo;
        private readonly IRepository<ProductMain> _productMainRepo;
        private readonly IAdminService _adminService;
        private readonly IStockService _stockService;
        private readonly IOrderService _orderService;

        public RentToSaleController(
            IRepository<RentToSale> rentToSaleRepo,
            IRepository<Stock> stockRepo,
            IRepository<OrderMain> orderMainRepo,
            IRepository<OrderDetail> orderDetailRepo,
            IRepository<OrderDetailStock> orderDetailStockRepo,
            IRepository<ProductMain> productMainRepo,
            IAdminService adminService,
            IStockService stockService,
            IOrderService orderService)
        {
            _rentToSaleRepo = rentToSaleRepo;
            _stockRepo = stockRepo;
            _orderMainRepo = orderMainRepo;
            _orderDetailRepo = orderDetailRepo;
            _orderDetailStockRepo = orderDetailStockRepo;
            _productMainRepo = productMainRepo;
            _adminService = adminService;
            _stockService = stockService;
            _orderService = orderService;
        }

        /// <summary>
        /// Returns an anonymous object holding the stock from the stock service and the conversion
        /// form fields for that stock.
        /// </summary>
        [HttpGet]
        public async Task<object> Get([FromQuery] long stockId)
        {
            // 取得品項
            dynamic stock = await _stockService.GetStock(stockId);

            // 取得租賃轉銷售紀錄
            RentToSale entity = await _rentToSaleRepo.ReadOnly()
                .FirstOrDefaultAsync(r => r.StockId == stockId && r.DeleteDatetime == null);
            // With no live record, the form is built from a new, unsaved entity, so the caller
            // still gets a shape to fill in; its creator and modifier ids are the entity's
            // defaults.
            if (entity == null)
            {
                entity = new RentToSale();
            }

            // Copies matching properties from the entity into the form model; creator and modifier
            // names are then looked up separately by member id.
            Item formColumns = ConvertHelper.Reflection<RentToSale, Item>(entity);
            formColumns.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
            formColumns.ModifierName = await _adminService.GetMemberName(entity.ModifierId);

            // 回應
            return new
            {
                stock,
                formColumns
            };
        }

        [HttpPost]
        public async Task<IActionResult> Create([FromBody] Create postBody)
        {
            Velvevio.Debug.AppendLog("======================= RentToSaleController.Create =======================", true);
            try
            {
                // Async flow must be enabled so the ambient transaction follows the awaits below.
                // If anything throws before Complete, disposing the scope rolls back the record,
                // the QC change and the order updates together.
                using (var tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                {
                    // 取得品項
                    var stock = await _stockRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == postBody.StockId && r.DeleteDatetime == null);
                    // The order id is read from the stock before QC runs. When the stock is
                    // missing or deleted it is null and the order-closing step is skipped, while
                    // the record and QC still go ahead.
                    long? relatedOrderMainId = stock?.OrderMainId;

                    // 租賃轉銷售（新增）
                    RentToSale entity = new RentToSale();
                    // Copies request fields onto the new entity by property name; the admin id is
                    // passed to AddAsync as the acting user.
                    ConvertHelper.Reflection(entity, postBody);
                    await _rentToSaleRepo.AddAsync(entity, _admin.Id);

                    // 品項確認 QC
                    var confirmData = new MaintainStock
                    {
                        StockId = postBody.StockId,
                        EN_StockType = 100, // 租賃庫存
                        IsChecked = true,
                    };
                    // QC is confirmed for just this one stock item, marked as checked rental stock
                    // (type 100), with status 5150.
                    var confirmQCPostBody = new ConfirmQC
                    {
                        Status = 5150, // 連結索賠
                        List = new List<MaintainStock>
                        {
                            confirmData,
                        },
                    };
                    await _stockService.ConfirmQC(confirmQCPostBody, _admin.Id);

                    // 更新關聯訂單明細狀態為「訂單結束(已回收)(9999)」
                    if (relatedOrderMainId.HasValue && relatedOrderMainId.Value > 0)
                    {
                        // Only runs for a positive order id; stock with OrderMainId 0 leaves every
                        // order untouched.
                        await CloseRelatedOrder(relatedOrderMainId.Value);
                    }

                    // Without this call the scope is disposed uncommitted and every write above is
                    // discarded.
                    tran.Complete();
                }
            }
            catch (Exception ex)
            {
                // Logs the full exception and rethrows it with the original stack, so the client
                // still sees the failure and the transaction rolls back.
                Velvevio.Debug.AppendLog(ex.ToString(), true);
                throw;
            }

            return Ok();
        }

        [HttpPatch]
        public async Task<IActionResult> Update([FromBody] Update patchBody)
        {
            // 取得租賃轉銷售歷程
            RentToSale entity = await _rentToSaleRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && r.DeleteDatetime == null);
            // Only non-deleted records can be patched; otherwise a NotFound API status exception
            // is thrown. The record is read without ReadOnly because it is changed and saved
            // below.
            if (entity is null) throw new Core.Middlewares.CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.NotFound);

            // 租賃轉銷售（更新）
            ConvertHelper.Reflection(entity, patchBody);
            await _rentToSaleRepo.UpdateAsync(entity, _admin.Id);

            // 回應
            return Ok();
        }

        /// <summary>
        /// 租賃轉銷售後，關閉關聯訂單
        /// </summary>
        /// <param name="orderMainId">父訂單 Id</param>
        /// <returns></returns>
        private async Task CloseRelatedOrder(long orderMainId)
        {
            Velvevio.Debug.AppendLog("變更訂單狀態 S (RentToSale)", true);

            // 訂單狀態
            HashSet<int> orderDetailStatus = new HashSet<int>() { 5150, 600, 9999 }; // 5150: 連結索賠；600: 品項列表寄送中；9999：訂單結束(已回收) 

            // 取得 父訂單
            var orderMain = await _orderMainRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == orderMainId && r.DeleteDatetime == null);
            // A missing or deleted order means there is nothing to close; the method logs and
            // returns without error, so Create still commits.
            if (orderMain == null)
            {
                Velvevio.Debug.AppendLog($"OrderMain not found, skip close. Id: {orderMainId}", true);
                return;
            }

            // 取得 訂單群組
            List<OrderMain> ltGroupOrderMains = await _orderService.GetGroupOrderMains(orderMain.OrderNum);

            // 取得 訂單的明細資料清單
            var ltOrderDetailAll =
                await (
                    from _obj in _orderDetailRepo.Where(r => r.DeleteDatetime == null && ltGroupOrderMains.Select(o => o.Id).Contains(r.OrderId) && r.EN_BuyType != 500)
                    join _product in _productMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.EN_Recovery == 1) on _obj.ProductId equals _product.Id
                    select new { orderDetail = _obj, product = _product }
                ).ToListAsync();

            // 取得 訂單的明細<-->品項 清單
            List<OrderDetailStock> ltOrderDetailStockAll = await _orderDetailStockRepo.Where(r => r.DeleteDatetime == null && ltOrderDetailAll.Select(o => o.orderDetail.Id).Contains(r.OrderDetailId)).ToListAsync();

            // 取得 租賃轉銷售對應品項（銷售品項）
            var stock = await _stockRepo.Where(r => r.DeleteDatetime == null && ltOrderDetailStockAll.Select(o => o.StockId).Contains(r.Id)).ToListAsync();

            // 確認要關閉訂單明細 Id
            List<long> closeOrderDetailIds = new List<long>();

            // The lines loaded above cover the whole group, exclude buy type 500, and are
            // inner-joined to live products with EN_Recovery 1. Lines whose product fails that
            // filter never enter any decision below, including the order-completion check.
            foreach (var orderGroup in ltGroupOrderMains)
            {
                var subOrderDetails = ltOrderDetailAll.Where(o => o.orderDetail.OrderId == orderGroup.Id).ToList();
                Velvevio.Debug.AppendLog($"※ OrderMain Id: {orderGroup.Id}, {orderGroup.OrderNum}, orderDetails Count: {subOrderDetails.Count}", true);

                #region mark - (訂單明細-子商品)取得訂單 - O.NO04295 測試問題
                // Child lines are decided first and their EN_Status is set in memory, so the
                // parent check and the completion check later in this pass see them as 9999. Lines
                // with ParentProductId 0 fall into neither loop.
                foreach (var item1 in subOrderDetails.Where(o => o.orderDetail.ParentProductId > 0))
                {
                    OrderDetail orderDetail = item1.orderDetail;
                    // The helper receives the line, the linked stocks, the link rows and the
                    // accepted status set {5150, 600, 9999}.
                    bool isClosed = RecycleHelper.IsClosed(orderDetail, stock, ltOrderDetailStockAll, orderDetailStatus);
                    Velvevio.Debug.AppendLog($"　子項目({orderDetail.Id})： {orderDetail.ProductCode}, IsClosed: {isClosed}", true);
                    if (isClosed)
                    {
                        orderDetail.EN_Status = 9999;
                        closeOrderDetailIds.Add(orderDetail.Id);
                        Velvevio.Debug.AppendLog($"　　Close Detail Id: {orderDetail.Id}", true);
                    }
                }
                #endregion mark - (訂單明細-子商品)取得訂單 - O.NO04295 測試問題

                #region mark - (訂單明細-父商品)取得訂單 - O.NO04295 測試問題
                foreach (var item1 in subOrderDetails.Where(o => o.orderDetail.ParentProductId < 0))
                {
                    OrderDetail orderDetail = item1.orderDetail;
                    bool isClosed = false;

                    // Parents of product type 200 count as closed without the stock check; other
                    // parents use the same IsClosed test as child lines.
                    if (item1.product.EN_ProductType == 200)
                    {
                        // 般品不需檢查 orders-part.Operation_122.IsClosed
                        isClosed = true;
                    }
                    else
                    {
                        // 使用租賃轉銷售、訂單相關品項是否皆可關閉，來判斷
                        isClosed = RecycleHelper.IsClosed(orderDetail, stock, ltOrderDetailStockAll, orderDetailStatus); // 租賃轉銷售
                    }

                    // Children are the lines of this same order whose ParentProductId equals this
                    // parent's ProductId. A parent closes only when both its own check and
                    // IsSubRecycled on these children pass.
                    List<OrderDetail> ltSubDetails = subOrderDetails.Where(o => o.orderDetail.ParentProductId == orderDetail.ProductId).Select(o => o.orderDetail).ToList();
                    bool isSubClosed = RecycleHelper.IsSubRecycled(ltSubDetails);
                    Velvevio.Debug.AppendLog($"　父項目({orderDetail.Id})： {orderDetail.ProductCode}, ltSubDetails: {ltSubDetails.Count}, IsClosed: {isClosed}, IsSubClosed: {isSubClosed}", true);
                    if (isClosed && isSubClosed)
                    {
                        orderDetail.EN_Status = 9999;
                        closeOrderDetailIds.Add(orderDetail.Id);
                        Velvevio.Debug.AppendLog($"　　Close Detail Id: {orderDetail.Id}", true);
                    }
                }
                #endregion mark - (訂單明細-父商品)取得訂單 - O.NO04295 測試問題

                #region 判斷訂單完結條件
                // Orders already at 800 are left as they are.
                if (orderGroup.EN_Status == 800) continue;
                var checkDone = subOrderDetails.Where(o => o.orderDetail.EN_Status != 9999).ToList();
                // Counts only the loaded lines of this order, so an order with no loaded lines
                // also has a count of zero and is set to 800.
                if (checkDone.Count == 0)
                {
                    orderGroup.EN_Status = 800;
                    // The order header is saved right away, while the line statuses are saved
                    // together after the loop.
                    await _orderMainRepo.UpdateAsync(orderGroup, _admin.Id);
                    Velvevio.Debug.AppendLog($"　Close OrderMain Id: {orderGroup.OrderNum} --", true);
                }
                #endregion
            }

            // 更新訂單明細狀態為「訂單結束(已回收)(9999)」
            if (closeOrderDetailIds.Count > 0)
            {
                Velvevio.Debug.AppendLog($"Close Detail Ids: {string.Join(", ", closeOrderDetailIds)}", true);
                // The status changes above were made on the query results. Here the lines are read
                // again by id, set to 9999 and saved in one range update under the admin id; for
                // example, ids 11 and 12 closed in two group orders produce a single
                // UpdateRangeAsync of two rows.
                var ltOrderDetail =  await _orderDetailRepo.Where(r => closeOrderDetailIds.Contains(r.Id)).ToListAsync();
                foreach (var o in ltOrderDetail)
                {
                    o.EN_Status = 9999;
                }
                await _orderDetailRepo.UpdateRangeAsync(ltOrderDetail, _admin.Id);
            }

            Velvevio.Debug.AppendLog("變更訂單狀態 E (RentToSale)", true);
        }        
    }
}
