/*
 * Checks and assigns the specific stock units (by property number) picked for cart items and for
 * their gift, bundle, supply and addition relations. It also records a shipment as transfer
 * details, order-detail stock links and stock logs, and serves the order list, status counts and
 * single-order endpoints. checkRelationsStocks appends the existing OrderDetailStock rows it finds
 * to a list the caller passes in, so later checks also see rows found by earlier ones.
 * AssignFlatStocks records claimed stock ids in a caller-supplied HashSet, so one store unit
 * cannot be given to two items that share that set. HandleShipTransferMain only appends link and
 * log records to caller-owned lists, while every read endpoint starts from
 * QueryOrderMainQueryWithUser so the same visibility rule applies throughout.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Microsoft.EntityFrameworkCore;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.User;
using static ZendeVio.Core.Enums.OrderDetail;
using static ZendeVio.Core.Enums.ProductRelation;
using static ZendeVio.Core.Enums.Product;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using static ZendeVio.Core.Models.Product;
using static ZendeVio.Core.Models.Stock;
using static ZendeVio.Core.Enums.OrderMain;
using InputOrderDetail = ZendeVio.Core.Models.OrderDetail.Input;
using ListItem = ZendeVio.Core.Models.ProductRelation.ListItem;
using static ZendeVio.Web.Models.Cart.Output;
using static ZendeVio.Core.Models.Store;
using InputStock = ZendeVio.Core.Models.StockService.Input;
using InputStockCreate = ZendeVio.Core.Models.StockService.Input.Create;
using OrderDetail = ZendeVio.Core.Entities.OrderDetail;
using OrderMain = ZendeVio.Core.Entities.OrderMain;
using User = ZendeVio.Core.Models.User;

namespace ZendeVio.Web.WebApi
{
    public partial class OrderController : BaseApiController
    {
        /// <summary>
        /// Lazily yields gifts, then bundles, then supplies, then additions, treating any null list
        /// as empty; it yields nothing when all four are null, and nothing runs until the result is
        /// enumerated.
        /// </summary>
        private static IEnumerable<ListItem> CollectRelations(CartItem cartItem)
        {
            // 自取時，此付費備品與附加比照租賃的調撥，也要扣對應庫存
            foreach(ListItem item in (cartItem.ltGifts ?? new List<ListItem>()).Concat(
                                        cartItem.ltBundles ?? new List<ListItem>()).Concat(
                                        cartItem.ltSupplies ?? new List<ListItem>()).Concat(
                                        cartItem.ltAdditions ?? new List<ListItem>()))
                yield return item;
        }

        /// <summary>
        /// Narrows each related item's front-end stock selection to real units in the store stock
        /// list, replacing obj.Stocks in place and marking every unit it keeps in assignedStockIds.
        /// </summary>
        private static void AssignFlatStocks(
            List<ListItem> list,
            CartItem main,
            List<ZendeVio.Core.Entities.Stock> ltStoreStockAll,
            HashSet<long> assignedStockIds)
        {
            // Returns without changes when there are no related items or no store stock to match
            // against.
            if(list == null || list.Count == 0 || ltStoreStockAll == null)
                return;
            // Items with BuyQty of zero or less are skipped outright, even if BundleQty is set.
            foreach(ListItem obj in list.Where(o => o.BuyQty > 0))
            {
                // Bundled relations scale with the main item, e.g. main.Qty 2 and BundleQty 3
                // gives need 6; 耗材 and 贈品 relations, or a BundleQty of 0, fall back to BuyQty.
                int need = (obj.BundleQty > 0 && 
                            obj.EN_RelationType != (int)Core.Enums.ProductRelation.RelationType.耗材 &&
                            obj.EN_RelationType != (int)Core.Enums.ProductRelation.RelationType.贈品) ? main.Qty * obj.BundleQty : obj.BuyQty;
                // A zero need, e.g. main.Qty 0 on a bundled relation, takes no stock and throws no
                // error.
                if(need <= 0)
                    continue;

                // 來自前端已選的 Stocks
                if(obj.Stocks == null || obj.Stocks.Count < need)
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.PickQtyError);

                // Only the first `need` selections count, and duplicate ids collapse in the set:
                // need 2 with Stocks ids [5, 5] gives {5}, so at most one unit can match and
                // EmptyStock is thrown below.
                HashSet<long> pickedIds = obj.Stocks.Take(need).Select(s =>
                    s.Id).ToHashSet();

                // 從目前店家庫存中挑出對應且尚未被其他 item 使用的此列表
                List<ZendeVio.Core.Entities.Stock> picked =
                    ltStoreStockAll.Where(s => pickedIds.Contains(s.Id) && !assignedStockIds.Contains(s.Id)).ToList();

                // 此列表庫存不足
                if (picked.Count < need)
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.EmptyStock);

                // 取實際需要的數量
                List<ZendeVio.Core.Entities.Stock> pickedNeeded = picked.Take(need).ToList();

                // The kept units come from the store entities, so Id, ProductId, PropertyNo and
                // SeatWidthAttrId reflect stored data rather than what the front end sent; their
                // order follows ltStoreStockAll, not the selection order.
                obj.Stocks = pickedNeeded.Select(s => new ZendeVio.Core.Models.Stock.ListItem
                {
                    Id         = s.Id,
                    ProductId = s.ProductId,
                    PropertyNo = s.PropertyNo,
                    SeatWidthAttrId = s.SeatWidthAttrId 
                }).ToList();

                foreach(ZendeVio.Core.Entities.Stock s in pickedNeeded)
                {
                    // Claiming the id here stops a later item in this list, or a later call with
                    // the same set, from reusing the unit.
                    assignedStockIds.Add(s.Id);
                }
            }
        }

        //  檢查子訂單是否選擇出貨產編
        private async Task checkRelationsStocks(
            CartItem cartItemObj,
            List<ZendeVio.Core.Entities.Stock> ltStoreStockAll, 
            List<OrderDetailStock> ltDetailStockAll,
            BuyType enBuyType
        )
        {
            // Chooses which relation list to check from the buy type; any other buy type leaves
            // the list null and nothing is checked.
            List<ListItem> ltRelations=null;
            switch (enBuyType)
            {
                case BuyType.贈送_耗材:
                    ltRelations = cartItemObj.ltGifts;
                    break;
                case BuyType.租借_組合品:
                    ltRelations = cartItemObj.ltBundles;
                    break;
                case BuyType.加租_配件耗材:
                    ltRelations = cartItemObj.ltSupplies;
                    break;
                case BuyType.加購:
                    ltRelations = cartItemObj.ltAdditions;
                    break;
            }
            if(ltRelations!=null && ltRelations.Count>0)
                foreach (var relationObj in ltRelations)
                {
                    // Only 單品 relations carry picked property numbers, so other product types pass
                    // unchecked.
                    if(relationObj.EN_ProductType == (short)Core.Enums.Product.ProductType.單品)
                    {
                        // Gifts and bundles scale with the main quantity (BundleQty 1, Qty 3
                        // requires 3 picks); supplies and additions use BuyQty directly.
                        int relationQty = ((enBuyType == BuyType.贈送_耗材 || enBuyType == BuyType.租借_組合品) ? (relationObj.BundleQty * cartItemObj.Qty) : relationObj.BuyQty);
                        if(relationQty > 0)
                        {
                            string logPrefix = "======OrderController.Create======checkRelationsStock, " + enBuyType.ToString() +", ";
                            // 先檢查前端有無確實選擇出貨產編
                            if (relationObj.Stocks == null || relationObj.Stocks.Count == 0)
                            {
                                Velvevio.Debug.AppendLog(logPrefix + "ASE.PickQtyError, 未選擇出貨產編", true, null);
                                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.PickQtyError);
                            }
                            // The pick count must match exactly, whereas AssignFlatStocks accepts
                            // extra picks and keeps only the first `need`.
                            if (relationQty != relationObj.Stocks.Count)
                            {
                                Velvevio.Debug.AppendLog(logPrefix + "ASE.PickQtyError, 已選擇的數量與租借數量不符", true, null);
                                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.PickQtyError);
                            }
                            // Without store stock no pick can be matched, so this is reported as a
                            // shipment stock error rather than a pick count error.
                            if(ltStoreStockAll==null || ltStoreStockAll.Count == 0)
                            {
                                Velvevio.Debug.AppendLog(logPrefix + "ASE.Shipment_StockError, 無門市庫存資料", true, null);
                                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Shipment_StockError);
                            }

                            // 查找上一次的子單庫存設定，避免前端沒有選擇同一借商品此次租借不同產編的商品(上一此子單沒選的)
                            List<OrderDetailStock> ltDetailStocks;
                            // Loads every non-deleted OrderDetailStock row that references any
                            // picked stock id; this query runs once for each qualifying relation.
                            ltDetailStocks = await _orderDetailStockRepo.ReadOnly()
                                                .Where(
                                                    r => 
                                                    r.DeleteDatetime == null &&
                                                    relationObj.Stocks.Select(s => s.Id).Contains(r.StockId)
                                                ).ToListAsync();

                            //如果不同子單出貨了相同的庫存編號可能會有兩筆，所以要合併起來避免搜尋原子單子單Id有重複或找不到符合的
                            ltDetailStockAll.AddRange(ltDetailStocks);

                            #region 已保留到Create子單最後後面去檢查
                            // Each pick must exist in the store stock with the same PropertyNo,
                            // and must already have an OrderDetailStock row in the accumulated
                            // list, including rows added by earlier relations or calls.
                            foreach (var stockObj in relationObj.Stocks)
                            {
                                Core.Entities.Stock? targetStoreStockObj = ltStoreStockAll.FirstOrDefault(o => o.Id == stockObj.Id);
                                if(targetStoreStockObj==null)
                                {
                                    Velvevio.Debug.AppendLog(logPrefix + "ASE.Shipment_StockError, 無可出貨產編: " + stockObj.PropertyNo, true, null);
                                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Shipment_StockError);
                                }
                                if(targetStoreStockObj.PropertyNo != stockObj.PropertyNo)
                                {
                                    Velvevio.Debug.AppendLog(logPrefix + "ASE.Shipment_StockError, 出貨產編有誤: " + targetStoreStockObj.PropertyNo + " ≠ " + stockObj.PropertyNo, true, null);
                                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Shipment_StockError);
                                }


                                // 檢查此商品是否有被別人使用過
                                OrderDetailStock? exsitOrderDetailStockObj = ltDetailStockAll.FirstOrDefault(o => o.StockId == stockObj.Id);
                                // A picked unit with no existing order-detail link fails the whole
                                // check, so the unit must already be tied to some earlier order
                                // detail.
                                if ( exsitOrderDetailStockObj == null)
                                {
                                    Velvevio.Debug.AppendLog(logPrefix + "ASE.Shipment_StockError, 找不到原始子訂單（展示用）: " + stockObj.PropertyNo, true, null);
                                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Shipment_StockError);
                                }
                            }
                            #endregion
                        }
                    }
                }
        }

        // 由店家至客戶：以站內調撥是移店, ，且需要有庫存
        // 把與此子訂單相關串聯的調撥單串聯起來 
        // 租借商品(100=已歸還從租借中, 200=時間到取回租借中, 700=租借中)
        private async Task HandleShipTransferMain(CartItem cartItem, User userObj, 
                                                    List<ZendeVio.Core.Entities.Stock> ltStoreStockAll, 
                                                    OrderMain orderMainObj, OrderDetail orderDetailObj, TransferMain transferMainObj,
                                                    List<OrderDetailStock>  ltCreateOrderDetailStocks,
                                                    List<InputStockCreate> ltCreateStockLogs)
        {
            // A transfer detail is added only when a transfer main is supplied; it copies the
            // detail's product, quantity and parent links, and the user id is passed negated.
            if (transferMainObj != null)
            {
                // 增加到調撥單關聯訂單中
                TransferDetail transferDetail = new TransferDetail()
                {
                    TransferId = transferMainObj.Id,
                    OrderDetailId = orderDetailObj.Id,
                    ProductId = orderDetailObj.ProductId,
                    Qty = orderDetailObj.Qty,
                    ParentProductId = orderDetailObj.ParentProductId,
                    ParentOrderDetailId = orderDetailObj.ParentOrderDetailId
                };
                await _transferDetailRepo.AddAsync(transferDetail, -1 * userObj.Id);
                Velvevio.Debug.AppendLog(">>ADD NEW transfer DETAIL<< " + JsonHelper.ToJson(transferDetail), true, null);
            }

            // 子訂單出貨庫存處理
            if (cartItem.EN_ProductType == (short)Core.Enums.Product.ProductType.單品 && 
                cartItem.Stocks!=null && cartItem.Stocks.Count>0 &&
                ltStoreStockAll != null && ltStoreStockAll.Count>0)
            {
                // Picks not found in the store stock produce neither a link nor a log; found ones
                // add one OrderDetailStock and one stock log each, appended to the caller's lists
                // and not written here.
                foreach (Core.Models.Stock.ListItem stockObj in cartItem.Stocks)
                {
                    ZendeVio.Core.Entities.Stock? availableStockObj = ltStoreStockAll.Where(o => o.Id == stockObj.Id).FirstOrDefault();
                    // 庫存來自調撥給使用者，調撥完成這時搬到使用者(名下)
                    if (availableStockObj != null)
                    {
                        // 記錄此子單出貨了那些庫存
                        ltCreateOrderDetailStocks.Add(new OrderDetailStock
                        {
                            OrderDetailId = orderDetailObj.Id,
                            StockId = availableStockObj.Id,
                            RefOrderMainId = availableStockObj.OrderMainId // 歸屬於那一筆訂單，現在店家庫存主訂單會空，都歸於調撥來源
                        });
                        // 庫存處理中紀錄：由店家out 給客人
                        ltCreateStockLogs.Add(new InputStockCreate
                        {
                            StockId = availableStockObj.Id,
                            Status = (int)Core.Enums.Stock.Status.出租中,
                            Memo = "調撥-門市庫存轉客人租用",
                            OrderMainId = orderMainObj.Id,
                            OrderDetailId = orderDetailObj.Id,
                            // 與出貨庫存調撥方向一致：出貨倉 = 子訂單所屬門市（僅用於還貨與出貨倉邏輯，不改租用店 orderMainObj.OwnerStoreId）
                            StoreId = orderMainObj.OwnerStoreId,
                        });
                    }
                }
            }

            #region 調撥狀態改為租賃中
            //  更改：子訂單被加入調撥單(租借中)
            orderDetailObj.EN_Status = (short)Core.Enums.OrderDetail.Status.使用中;
            // The detail is set to 使用中 and updated even when there was no transfer and no stock
            // was recorded.
            await _orderDetailRepo.UpdateAsync(orderDetailObj, -1 * userObj.Id);
            Velvevio.Debug.AppendLog(">>UPDATE ORDER DETAIL<<, " + JsonHelper.ToJson(orderDetailObj), true, null);
            #endregion
        }

        // 調整 庫存
        private async Task AdjustmentStoreOrders(long storeId, User userObj, List<OrderDetailStock> ltNewOrderDetailStocks)
        {
            // 門市展示的庫存被新租借帶走：原展示明細轉結案，主單明細都結案時一併結案
            await AutoConvertReservedItemsToDisplayedAsync(storeId, ltNewOrderDetailStocks, userObj);
        }

        //Model分權
        /// <summary>
        /// Limits orders to the signed-in user: customers (100) and vendors (300) see orders they
        /// placed, store users (200) see only source-200 orders owned by their store; any other
        /// user type sees none.
        /// </summary>
        private async Task<IQueryable<OrderMain>> QueryOrderMainQueryWithUser()
        {
            var userObj = await CheckAndGetUser();

            IQueryable<OrderMain> query = _orderMainRepo.ReadOnly()
                                                        .Where(r => r.DeleteDatetime == null &&
                                                        (//顧客
                                                        userObj.Type == 100 && r.UserId == userObj.Id ||
                                                        //廠商
                                                        userObj.Type == 300 && r.UserId == userObj.Id ||
                                                        //門市
                                                        userObj.Type == 200 && r.EN_Source == 200 && r.OwnerStoreId == userObj.StoreId));
            // Returns the query unexecuted, so callers can add filters, counts and paging that run
            // together in one database query.
            return query;
        }

        // 清單查詢
        [HttpGet]
        public async Task<object> GetList([FromQuery] int currentPage, [FromQuery] int pageSize, [FromQuery] int? status = null, [FromQuery] string keyword = null)
        {
            User user = await CheckAndGetUser();

            var query = await QueryOrderMainQueryWithUser();

            // 狀態搜尋
            if (status.HasValue)
                query = query.Where(r => r.EN_Status == status.Value);

            // 關鍵字搜尋
            if (!string.IsNullOrWhiteSpace(keyword))
                query = query.Where(r => r.OrderNum.Contains(keyword));

            // The count runs after the status and keyword filters but before paging, so totalCount
            // is the number of matching orders, not the size of the page.
            var totalCount = await query.CountAsync();

            // Pages are 1-based and newest first: currentPage 3 with pageSize 10 skips 20 rows and
            // takes 10; only summary columns are projected.
            var list = await query
                .OrderByDescending(r => r.CreateDatetime)
                .Skip(pageSize * (currentPage - 1))
                .Take(pageSize)
                .Select(o => new
                {
                    o.Id,
                    o.OrderNum,
                    o.TenantName,
                    o.EN_RentedFor,
                    o.EN_Status,
                    o.EN_PaymentStatus,
                    o.CreateDatetime
                })
                .ToListAsync();

            // The response wraps the page in a success code plus paging info echoing the request
            // values.
            return new
            {
                error = (int)ApiStatus.ApiStatusEnum.Success,
                list,
                pageingInfo = new { totalCount, currentPage, pageSize }
            };
        }

        // 狀態統計
        [HttpGet]
        public async Task<object> GetCount()
        {
            // Counts are reported only for these four order statuses; orders in any other status
            // are ignored.
            List<int> ltOrderMainStatusCount = new List<int>
            {
                (int)Core.Enums.OrderMain.Status.詢問中,
                (int)Core.Enums.OrderMain.Status.待出貨,
                (int)Core.Enums.OrderMain.Status.使用中,
                (int)Core.Enums.OrderMain.Status.已結案
            };

            var qzAll = await QueryOrderMainQueryWithUser();
            // Filtering and projection run in the database, but grouping happens in memory after
            // ToList, producing a status-to-count dictionary.
            var qzMap = qzAll.Where(o => ltOrderMainStatusCount.Contains(o.EN_Status)).Select(o => new { o.EN_Status }).ToList()
                                    .GroupBy(o => o.EN_Status)
                                    .Select(o => new{
                                        status = o.Key,
                                        cnt = o.Count()
                                    })
                                    .ToDictionary(o => o.status, o => o.cnt);

            // 補上缺漏狀態（預設為 0）
            foreach (var status in ltOrderMainStatusCount)
            {
                // Every listed status gets a key, so a status with no orders reports 0 instead of
                // being absent.
                if (!qzMap.ContainsKey(status))
                    qzMap[status] = 0;
            }

            return new
            {
                error = (int)ApiStatus.ApiStatusEnum.Success,
                qzAll = qzMap
            };
        }

        [HttpGet]
        public async Task<object> GetOne([FromQuery] long id)
        {
            var userObj = await CheckAndGetUser();

            // When no user is returned, the method falls through and responds with null.
            if (userObj != null)
            {
                var query = await QueryOrderMainQueryWithUser();

                // Going through the visibility query means an order outside the user's scope
                // throws NotFound just like an id that does not exist.
                var entity = await query.FirstOrDefaultAsync(x => x.Id == id);

                if (entity == null)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                }

                var storeWithMarket = await _storeService.GetStoreWithMarket(entity.OwnerStoreId);
                bool isCodConsumableFee = false;
                bool isCodFreight = false;
                // COD flags are read from the store only for source-200 orders with a positive
                // store id and a found store; otherwise both stay false.
                if (entity.OwnerStoreId > 0 && storeWithMarket != null && entity.EN_Source == 200)
                {
                    isCodConsumableFee = storeWithMarket.Is_CodConsumableFee == 1;
                    isCodFreight = storeWithMarket.Is_CodFreight == 1;
                }

                //主訂單
                ZendeVio.Web.Models.OrderMain.Item orderObj = new ZendeVio.Web.Models.OrderMain.Item();
                // The COD flags are assigned after this call, so the values set below are what the
                // response carries.
                ConvertHelper.Reflection(orderObj, entity);
                orderObj.IsCodConsumableFee = isCodConsumableFee;
                orderObj.IsCodFreight = isCodFreight;
                // The details wrapper repeats the same two COD flags alongside its list.
                orderObj.Details = new Models.OrderMain.DetailItemCharge()
                {
                    List = new List<Models.OrderDetail.Item>(),
                    IsCodConsumableFee = isCodConsumableFee,
                    IsCodFreight = isCodFreight
                };

                //子訂單
                var ltDetailAll = await _orderService.GetOrderDetails(id);
                // Only top-level details (ParentProductId -1) become list entries, ordered by
                // start date, then end date, then product name.
                if (ltDetailAll != null && ltDetailAll.Count > 0)
                {
                    var ltAttributes = await _productService.GetProductAttributes();
                    foreach (var item in ltDetailAll.Where(o => o.ParentProductId == -1).ToList()
                                                .OrderBy(o => o.StartDate).ThenBy(o => o.EndDate).ThenBy(o => o.ProductName))
                    {
                        ZendeVio.Web.Models.OrderDetail.Item detailItem = new Models.OrderDetail.Item();
                        ConvertHelper.Reflection(detailItem, item);
                        detailItem.IsCodConsumableFee = isCodConsumableFee;
                        // The seat width name is looked up among attributes of EN_Type 100; if
                        // none matches, SeatWidthAttrName is left unset.
                        if (detailItem.SeatWidthAttrId > 0)
                        {
                            var attr = ltAttributes.FirstOrDefault(o => o.EN_Type == 100 && o.Id == detailItem.SeatWidthAttrId);
                            if (attr != null) { detailItem.SeatWidthAttrName = attr.Name; }
                        }

                        // Child details are chosen by ParentProductId matching this detail's
                        // ProductId, then split below into the four relation lists by buy type.
                        var ltDetailsSub = ltDetailAll.Where(o => o.ParentProductId == item.ProductId).ToList();

                        ZendeVio.Core.Helpers.OrderHelper.TransformTo.SubDetail subDetail = new();
                        subDetail.mainDetailItem = item;
                        subDetail.ltDetailAll = ltDetailsSub;
                        detailItem.ltGifts = subDetail.ltSubDetails(ZendeVio.Core.Enums.OrderDetail.BuyType.贈送_耗材);
                        detailItem.ltBundles = subDetail.ltSubDetails(ZendeVio.Core.Enums.OrderDetail.BuyType.租借_組合品);
                        detailItem.ltSupplies = subDetail.ltSubDetails(ZendeVio.Core.Enums.OrderDetail.BuyType.加租_配件耗材);
                        // Each buy type maps to the same relation list the create flow reads:
                        // gifts, bundles, supplies and additions.
                        detailItem.ltAdditions = subDetail.ltSubDetails(ZendeVio.Core.Enums.OrderDetail.BuyType.加購);

                        orderObj.Details.List.Add(detailItem);
                    }
                }

                //外部取得配送Obj
                orderObj.Delivery = await _orderService.GetDeliveryObj(orderObj.Id, ZendeVio.Core.Enums.OrderAddress.Type.出貨);

                //外部取得發票Obj
                orderObj.Invoice = await _orderService.GetInvoiceObj(entity);

                //取得契約書數量
                orderObj.Contracts = await _orderContractRepo.ReadOnly().Where(r => r.OrderId == orderObj.Id && r.DeleteDatetime == null).CountAsync();

                return orderObj;
            }

            // Reached only when CheckAndGetUser returns null.
            return null;
        }
    }
}
