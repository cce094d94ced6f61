using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Microsoft.EntityFrameworkCore;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Enums.Service;
using ZendeVio.Core.Enums.StockService;
using ZendeVio.Core.Enums.User;
using ZendeVio.Core.Enums.OrderDetail;
using ZendeVio.Core.Enums.ConfigParam;
using ZendeVio.Core.Enums.ProductRelation;
using ZendeVio.Core.Enums.Product;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Extensions;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using ZendeVio.Core.Models.Product;
using ZendeVio.Core.Models.ConfigParam.Input.Search;
using ZendeVio.Core.Models.Stock;
using ConfigService = ZendeVio.Core.Models.ConfigParam.Input.ConfigService;
using ZendeVio.Infrastructure.Persistense;
using ZendeVio.Core.Enums.OrderMain;
using ZendeVio.Core.Models.OrderMain.Input.Search;
using InputOrderMainSearch = ZendeVio.Core.Models.OrderMain.Input.Search;
using InputOrderMainCreate = ZendeVio.Core.Models.OrderMain.Input.Create;
using InputOrderDetail = ZendeVio.Core.Models.OrderDetail.Input;
using InputProductRelationSearch = ZendeVio.Core.Models.ProductRelation.Input.Search;
using ListItem = ZendeVio.Core.Models.ProductRelation.ListItem;
using ZendeVio.Core.Models.DataSync;
using ZendeVio.Web.Models.Cart.Output;
using static ZendeVio.Core.Models.ProductRelation.Input.Search;
using ZendeVio.Core.Models.Store;
using static ZendeVio.Core.Models.StockService.Input.Search;
using InputStock = ZendeVio.Core.Models.StockService.Input;
using InputStockCreate = ZendeVio.Core.Models.StockService.Input.Create;
using ZendeVio.Core.Models.Coupon.Input.Search;
using ZendeVio.Core.Enums.Coupon;
using ZendeVio.Core.Models.OrderMainCoupon.Input.Search;
using ZendeVio.Core.Models.OrderMainCoupon.Input.Create;
using ZendeVio.Core.Models.CouponCodes;
using ZendeVio.Core.Models.TransferMain.Input.Search;
using ZendeVio.Core.Enums.TransferMain;
using ZendeVio.Core.Models.HandoverRecord.Input.Create;
using ZendeVio.Core.Entities.AppSetting;

namespace ZendeVio.Web.WebApi
{
    public partial class OrderController : BaseApiController
    {
        /// <summary>
        /// Yields gifts, bundles, supplies and then additions, treating a null list as empty. The
        /// lists are read lazily as the result is enumerated.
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

        private static void AssignFlatStocks(
            List<ListItem> list,
            CartItem main,
            List<ZendeVio.Core.Entities.Stock> ltStoreStockAll,
            HashSet<long> assignedStockIds)
        {
            // With no store stock list, every item is left unchecked instead of failing.
            if(list == null || list.Count == 0 || ltStoreStockAll == null)
                return;
            // Items with BuyQty 0 are skipped even when a bundle quantity would give them a need.
            foreach(ListItem obj in list.Where(o => o.BuyQty > 0))
            {
                // Bundles and additions with a BundleQty scale with the main item: a main Qty of 2
                // and a BundleQty of 3 need 6 units. Gifts, supplies and any item with BundleQty 0
                // use BuyQty as it stands.
                int need = (obj.BundleQty > 0 && 
                            obj.EN_RelationType != (int)EN_ProductRelationType.Supplies &&
                            obj.EN_RelationType != (int)EN_ProductRelationType.Gifts) ? main.Qty * obj.BundleQty : obj.BuyQty;
                if(need <= 0)
                    continue;

                // 來自前端已選的 Stocks
                if(obj.Stocks == null || obj.Stocks.Count < need)
                    throw new CustomException<ApiStatus>(ApiStatus.ASE_PickQtyError);

                // Only the first need picks count, and repeated ids collapse in the set. A list
                // that names one unit twice therefore comes up short and fails the stock check
                // below, not the pick check above.
                HashSet<long> pickedIds = obj.Stocks.Take(need).Select(s =>
                    s.Id).ToHashSet();

                // 從目前店家庫存中挑出對應且尚未被其他 item 使用的此列表
                List<ZendeVio.Core.Entities.Stock> picked =
                    ltStoreStockAll.Where(s => pickedIds.Contains(s.Id) && !assignedStockIds.Contains(s.Id)).ToList();

                // 此列表庫存不足
                if (picked.Count < need)
                    throw new CustomException<ApiStatus>(ApiStatus.ASE_StockNotEnough);

                // 取實際需要的數量
                List<ZendeVio.Core.Entities.Stock> pickedNeeded = picked.Take(need).ToList();

                // The picks are replaced with the store's own records. PropertyNo and
                // SeatWidthAttrId come from stock data rather than from the request, in the order
                // of the store list.
                obj.Stocks = pickedNeeded.Select(s => new ZendeVio.Core.Models.Stock.ListItem
                {
                    Id         = s.Id,
                    ProductId = s.ProductId,
                    PropertyNo = s.PropertyNo,
                    SeatWidthAttrId = s.SeatWidthAttrId 
                }).ToList();

                foreach(ZendeVio.Core.Entities.Stock s in pickedNeeded)
                {
                    // The caller shares this set across items and lists, so a unit taken here
                    // cannot go to a later item. When two items want the same unit, the one
                    // handled first gets it.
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
            List<ListItem> ltRelations=null;
            // Any other buy type leaves the list null and nothing is checked.
            switch (enBuyType)
            {
                case BuyType.Gifts:
                    ltRelations = cartItemObj.ltGifts;
                    break;
                case BuyType.Bundle:
                    ltRelations = cartItemObj.ltBundles;
                    break;
                case BuyType.Supplies:
                    ltRelations = cartItemObj.ltSupplies;
                    break;
                case BuyType.Addition:
                    ltRelations = cartItemObj.ltAdditions;
                    break;
            }
            if(ltRelations!=null && ltRelations.Count>0)
                foreach (var relationObj in ltRelations)
                {
                    if(relationObj.EN_ProductType == (short)EN_ProductType.RentalProduct)
                    {
                        // Only rental products are checked. Gifts and bundles need BundleQty times
                        // the main Qty (3 × 2 = 6), while supplies and additions need BuyQty. The
                        // number of picks must equal this exactly, not just reach it.
                        int relationQty = ((enBuyType == BuyType.Gifts || enBuyType == BuyType.Bundle) ? (relationObj.BundleQty * cartItemObj.Qty) : relationObj.BuyQty);
                        if(relationQty > 0)
                        {
                            string logPrefix = "======OrderController.Create======checkRelationsStock, " + enBuyType.ToString() +", ";
                            // 先檢查前端有無確實選擇出貨產編
                            if (relationObj.Stocks == null || relationObj.Stocks.Count == 0)
                            {
                                Velvevio.Debug.AppendLog(logPrefix + "ASE.PickQtyError, 未選擇出貨產編", true, null);
                                throw new CustomException<ApiStatus>(ApiStatus.ASE_PickQtyError);
                            }
                            if (relationQty != relationObj.Stocks.Count)
                            {
                                Velvevio.Debug.AppendLog(logPrefix + "ASE.PickQtyError, 已選擇的數量與租借數量不符", true, null);
                                throw new CustomException<ApiStatus>(ApiStatus.ASE_PickQtyError);
                            }
                            if(ltStoreStockAll==null || ltStoreStockAll.Count == 0)
                            {
                                Velvevio.Debug.AppendLog(logPrefix + "ASE.Shipment_StockError, 無門市庫存資料", true, null);
                                throw new CustomException<ApiStatus>(ApiStatus.Shipment_StockError);
                            }

                            // 查找上一次的子單庫存設定，避免前端沒有選擇同一借商品此次租借不同產編的商品(上一此子單沒選的)
                            List<OrderDetailStock> ltDetailStocks;
                            // Reads every live detail-stock row for the picked units. The caller's
                            // list keeps these across calls, so a unit read for an earlier
                            // relation list can still be matched here.
                            ltDetailStocks = await _orderDetailStockRepo.ReadOnly()
                                                .Where(
                                                    r => 
                                                    r.DeleteDatetime == null &&
                                                    relationObj.Stocks.Select(s => s.Id).Contains(r.StockId)
                                                ).ToListAsync();

                            //如果不同子單出貨了相同的庫存編號可能會有兩筆，所以要合併起來避免搜尋原子單子單Id有重複或找不到符合的
                            ltDetailStockAll.AddRange(ltDetailStocks);

                            #region 已保留到Create子單最後後面去檢查
                            foreach (var stockObj in relationObj.Stocks)
                            {
                                Core.Entities.Stock? targetStoreStockObj = ltStoreStockAll.FirstOrDefault(o => o.Id == stockObj.Id);
                                if(targetStoreStockObj==null)
                                {
                                    Velvevio.Debug.AppendLog(logPrefix + "ASE.Shipment_StockError, 無可出貨產編: " + stockObj.PropertyNo, true, null);
                                    throw new CustomException<ApiStatus>(ApiStatus.Shipment_StockError);
                                }
                                // The property number sent with the pick must match the store
                                // record for that id, so an id paired with a different unit's
                                // number is refused.
                                if(targetStoreStockObj.PropertyNo != stockObj.PropertyNo)
                                {
                                    Velvevio.Debug.AppendLog(logPrefix + "ASE.Shipment_StockError, 出貨產編有誤: " + targetStoreStockObj.PropertyNo + " ≠ " + stockObj.PropertyNo, true, null);
                                    throw new CustomException<ApiStatus>(ApiStatus.Shipment_StockError);
                                }


                                // 檢查此商品是否有被別人使用過
                                OrderDetailStock? exsitOrderDetailStockObj = ltDetailStockAll.FirstOrDefault(o => o.StockId == stockObj.Id);
                                // Each picked unit must already have a live detail-stock row,
                                // gathered in this call or an earlier one. A unit that no
                                // sub-order has ever shipped is rejected.
                                if ( exsitOrderDetailStockObj == null)
                                {
                                    Velvevio.Debug.AppendLog(logPrefix + "ASE.Shipment_StockError, 找不到原始子訂單（展示用）: " + stockObj.PropertyNo, true, null);
                                    throw new CustomException<ApiStatus>(ApiStatus.Shipment_StockError);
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
            // Without a transfer, only the transfer link is skipped. The sub-order still gets its
            // stock rows and Renting status below. orderDetailObj.Id must already be set, because
            // both the link and the stock rows use it.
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
            if (cartItem.EN_ProductType == (short)EN_ProductType.RentalProduct && 
                cartItem.Stocks!=null && cartItem.Stocks.Count>0 &&
                ltStoreStockAll != null && ltStoreStockAll.Count>0)
            {
                // Stock rows and stock logs are only added to the caller's lists here. Nothing in
                // this block writes them.
                foreach (Core.Models.Stock.ListItem stockObj in cartItem.Stocks)
                {
                    // A picked unit missing from store stock is skipped without error, so it gets
                    // neither a detail-stock row nor a log.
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
                            Status = (int)EN_Stock_Status.RentedOutAll,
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
            orderDetailObj.EN_Status = (short)EN_OrderDetail_BuyStatus.Renting;
            // Runs on every call, whether or not a transfer or any stock unit was found.
            await _orderDetailRepo.UpdateAsync(orderDetailObj, -1 * userObj.Id);
            Velvevio.Debug.AppendLog(">>UPDATE ORDER DETAIL<<, " + JsonHelper.ToJson(orderDetailObj), true, null);
            #endregion
        }

        // 調整 庫存
        private async Task AdjustmentStoreOrders(long storeId, User userObj, List<OrderDetailStock> ltNewOrderDetailStocks)
        {
            // 包含站內調撥單、租借中的訂單(已連結出貨庫)、以及直接到客代租借的訂單(沒有連結到出貨庫)

            InputStock.Search? stockSearchInput = new()
            {
                ImmuData = new() { EN_User_Type = userObj.Type, EN_User_StoreId = userObj.StoreId },
                ltStockId = ltNewOrderDetailStocks.Select(o => o.StockId),
                IsLockRowOnOrderStock = true,
                IncludeProductData = false,
                IncludeOrderData = true,
                IncludeUserData = true, 
                Paging = new PagingOption{
                    EN_PagingType = EN_PagingType.None,
                }
            };
            // Asks for row locks on the order stock and turns paging off, so every matching row
            // for the new units comes back in one read.
            IEnumerable<OrderStockListItem> ltOrderDetailStocks = await _stockService.SearchAllListByAdmin(stockSearchInput);

            // 租借中的訂子商品(100=已歸還客戶既可在我們庫存, 700=租借中)，無論是調撥單調撥出去的或租借出去的，應調整原來的訂單
            List<OrderDetail> ltRefreshOrderDetails = ltOrderDetailStocks.Where(
                o =>
                    // 出貨單直接由客戶租借的訂子
                    ( o.OrderMain.EN_Source == (short)EN_OrderMain_Source.User &&
                        o.OrderDetail.EN_Status != (short)EN_OrderDetail_BuyStatus.Renting) ||
                    // 調撥
                    ( o.OrderMain.EN_Source == (short)EN_OrderMain_Source.Station && 
                        o.TransferDetail!=null && 
                        // 調撥單關聯至子單且
                        o.OrderMain.OwnerStoreId == storeId && 
                        // 原始子訂單被關聯至 調撥點 是在此站，以及此站原始子訂單未被還貨(100=已歸還從租借中, 200=時間到取回租借中, 700=租借中)
                        (int)o.TransferDetail.EN_Status != (int)EN_TransferDetail_Status.Received &&
                        // 應待調撥中(300),已調撥出去(400)
                        (int)o.TransferMain.EN_Status != (int)EN_TransferMain_Status.WaitTransfer && (int)o.TransferMain.EN_Status != (int)EN_TransferMain_Status.Transferred
                )
            )
            .Select(x => x.OrderDetail)
            .ToList();

            // 如果 之前沒出貨，不用管，(取庫) 之後已出貨(出庫) 就是要將 未來的訂單也要調整
            HashSet<long?> ltProccessedOrderIds = ltOrderDetailStocks.Where(
                o =>
                    // 沒有出貨單 (沒有連結到出貨庫)
                    ( o.OrderMain.EN_Source == (short)EN_OrderMain_Source.Station &&
                            o.TransferDetail!=null &&
                                (  (int)o.TransferDetail.EN_Status == (int)EN_TransferDetail_Status.Received ||
                                   (int)o.TransferMain.EN_Status == (int)EN_TransferMain_Status.WaitTransfer || (int)o.TransferMain.EN_Status == (int)EN_TransferMain_Status.Transferred  ) )
            )
            .Select(o => o.OrderMain.Id).ToHashSet();
            // Station rows that have a transfer detail are split two ways. Rows that are not yet
            // received, whose transfer is neither WaitTransfer nor Transferred, and whose order
            // belongs to this store have their sub-order refreshed. Rows that are received or in
            // either of those transfer states add their order id instead, for any store.
            // User-source rows are refreshed only while their sub-order is not Renting.
            ValidationFormHelper validationForm = new ValidationFormHelper();
            await _orderService.Refresh(
                    new Core.Models.OrderMain.Input.Refresh()
                    {
                        ImmuData = new()
                        {
                            EN_User_Type = userObj.Type,
                            EN_User_StoreId = userObj.StoreId
                        },
                        ltIDs = ltProccessedOrderIds,
                        // 沒有出貨單 (沒有連結到出貨庫)，只訂要扣自己的庫存
                        ltOpTypes = new HashSet<EN_OrderMain_OpType>() {
                            EN_OrderMain_OpType.None,
                            EN_OrderMain_OpType.StationTransfer_Request, 
                            EN_OrderMain_OpType.StationTransfer_Agree,
                            EN_OrderMain_OpType.StationTransfer_First_Step,
                            EN_OrderMain_OpType.StationTransfer_Ship,
                            EN_OrderMain_OpType.StationTransfer_Received, 
                            EN_OrderMain_OpType.Ordering,    // 20250915 追加：送出訂單時 也會發出 StockQtyRefresh，需與調撥單相同處理，以更新庫存
                            EN_OrderMain_OpType.Confirmed
                            },
                        ltOrderDetails = ltRefreshOrderDetails
                    }, validationForm
            );

            // On failure, the unit ids, the rows found and both refresh sets are logged before the
            // form is passed to HideIfOkay.
            if(!validationForm.IsValid())
            {
                Velvevio.Debug.AppendLog(JsonExtension.ToJson(new{
                                ImmuData = new{
                                    EN_User_Type = userObj.Type,
                                    EN_User_StoreId = userObj.StoreId,
                                    EN_HttpRequest_From = EN_HttpRequest_From.User
                                },
                                ltNewOrderDetailStocks = ltNewOrderDetailStocks.Select(o => o.StockId),
                            }), true, null);

                Velvevio.Debug.AppendLog(JsonExtension.ToJson(new
                            {
                                StockLogs = ltOrderDetailStocks.Select(t => new
                                {
                                    t.StockId,
                                    t.OrderDetailId,
                                    t.OrderMain.Id,
                                    t.OrderMain.EN_Source,
                                    t.OrderDetail.EN_Status,
                                    t.TransferDetail
                                })
                            }), true, null);
                
                Velvevio.Debug.AppendLog(JsonExtension.ToJson(new{
                                ltProccessedOrderIds = ltProccessedOrderIds,
                                ltRefreshOrderDetails = ltRefreshOrderDetails
                            }), true, null);

                await validationForm.HideIfOkay(_localizer);
            }
        }

        //Model分權
        private async Task<IQueryable<OrderMain>> QueryOrderMainQueryWithUser()
        {
            User userObj = await CheckAndGetUser();
            // Admins and users see only their own orders. Store users see user-source orders of
            // their own store and never station transfers. Any other user type gets no rows, and
            // soft-deleted orders are always excluded.
            return _orderMainRepo.ReadOnly().Where(r =>
                r.DeleteDatetime == null &&
                (
                    (userObj.Type == (int)EN_User_Type.Admin && r.UserId == userObj.Id) ||  // 管理員，只看自己的訂單
                    (userObj.Type == (int)EN_User_Type.User && r.UserId == userObj.Id) ||   // 一般使用者，只看自己的訂單
                    (userObj.Type == (int)EN_User_Type.Store && r.EN_Source == (int)EN_OrderMain_Source.User && r.OwnerStoreId == userObj.StoreId)   // 看店家，看地點是自己且本來租借的訂單，不包含調撥單
                )
            );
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
                query = query.Where(r => r.OrderNumber.Contains(keyword));

            var totalCount = await query.CountAsync();

            // currentPage starts at 1, so page 3 with a size of 20 skips 40 rows. totalCount is
            // taken after the status and keyword filters but before paging.
            var list = await query
                .OrderByDescending(r => r.CreateDatetime)
                .Skip(pageSize * (currentPage - 1))
                .Take(pageSize)
                .Select(o => new
                {
                    o.Id,
                    o.OrderNumber,
                    o.RentStartDate,
                    o.RentEndDate,
                    o.EN_Status,
                    o.TotalAmount,
                    o.CreateDatetime
                })
                .ToListAsync();

            return new
            {
                error = ApiStatus.OK.Key(),
                list,
                pageingInfo = new { totalCount, currentPage, pageSize }
            };
        }

        // 狀態統計
        [HttpGet]
        public async Task<object> GetCount()
        {
            // Only these four statuses are counted, and each one is filled with 0 below when it
            // has no orders.
            List<int> ltOrderMainStatusCount = new List<int>
            {
                (int)EN_OrderMain_Status.Booking,
                (int)EN_OrderMain_Status.Confirmed,
                (int)EN_OrderMain_Status.Renting,
                (int)EN_OrderMain_Status.Checkouted
            };

            var qzAll = await QueryOrderMainQueryWithUser();
            // Only EN_Status is fetched from the database. Grouping and counting happen in memory
            // after ToList.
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
                // Every listed status appears in the result even with no orders, so the client
                // always gets the same four keys. Statuses outside the list are never counted.
                if (!qzMap.ContainsKey(status))
                    qzMap[status] = 0;
            }

            return new
            {
                error = ApiStatus.OK.Key(),
                qzAll = qzMap
            };
        }

        [HttpGet]
        public async Task<object> GetOne([FromQuery] long id)
        {
            User user = await CheckAndGetUser();
            OrderMain? qz = await _orderService.GetOne(user, id);
            string? qzUrl = OrderUrlResolver.Resolve(ConfigService.QzOrderUrl, configCache.cfgList, qz);

            return new
            {
                error = ApiStatus.OK.Key(),
                detail = qz,
                urlPath = qzUrl
            };
        }
    }
}
