/*
 * Runs a per-user rental cart over one cart table. Each cart line is a top-level row with
 * ParentCartId -1, and its gift, supply, addition and bundle rows point back to it through
 * ParentCartId; deletion always sets DeleteDatetime rather than removing rows. AddToCart validates
 * a posted line, optionally replaces an edited one, then either merges it into an identical line
 * by scaling quantities or inserts a new parent with fresh children, all inside one
 * TransactionScope. Reading the cart first moves any line whose start date is before tomorrow to
 * start tomorrow, then joins rows with products and hands them, with prices, stock and
 * reservations, to a helper that builds the item list. Every endpoint works from the logged-in
 * `_user`, and store and market values come from the stored user record, not from the request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using static ZendeVio.Core.Models.Customize;
using ZendeVio.Web.Helpers;
using static ZendeVio.Web.Models.Cart;
using static ZendeVio.Web.Models.Cart.Input;
using static ZendeVio.Web.Models.Cart.Output;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Cart = ZendeVio.Core.Entities.Cart;
using User = ZendeVio.Core.Models.User;

namespace ZendeVio.Web.WebApi;

public class CartController : BaseApiController
{
    /// <summary>
    /// Product reads used only by the cart listing join; cart rows themselves go through
    /// `_cartRepo`, which serves parent lines and their child rows alike.
    /// </summary>
    private readonly IRepository<ProductMain> _productMainRepo;
    private readonly IRepository<Cart> _cartRepo;
    private readonly IUserService _userService;
    private readonly IProductService _productService;
    private readonly IFreightService _freightService;
    private readonly IOrderService _orderService;
    private readonly IStockService _stockService;
    private readonly IStoreService _storeService;
    private readonly ISysConfigService _sysConfigService;
    private readonly IExceptionLogService _exceptionLogService;

    /// <summary>
    /// Every dependency is injected and kept read-only; no endpoint keeps per-request state in
    /// fields beyond the `_user` supplied by the base controller.
    /// </summary>
    public CartController(IRepository<ProductMain> productMainRepo, IRepository<Cart> cartRepo, IUserService userService, IProductService productService, IFreightService freightService, IOrderService orderService, IStockService stockService, IStoreService storeService, ISysConfigService sysConfigService, IExceptionLogService exceptionLogService)
    {
        _productMainRepo = productMainRepo;
        _cartRepo = cartRepo;
        _userService = userService;
        _productService = productService;
        _freightService = freightService;
        _orderService = orderService;
        _stockService = stockService;
        _storeService = storeService;
        _sysConfigService = sysConfigService;
        _exceptionLogService = exceptionLogService;
    }
    
    /// <summary>
    /// 檢查使用者是否存在
    /// </summary>
    /// <returns></returns>
    /// <exception cref="CustomException{ApiStatus}"></exception>
    private async Task<User> CheckAndGetUser()
    {
        // A missing user or an id of zero or below ends the request with NotLogin; otherwise the
        // full user record is loaded, and every caller treats a null result as "do nothing and
        // return".
        if (_user == null || _user.Id <= 0)
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotLogin);

        var userObj = await _userService.GetUser(_user.Id);
        return userObj;
    }
    
    /// <summary>
    /// 建立錯誤訊息記錄
    /// </summary>
    /// <param name="creatorId"></param>
    /// <param name="source"></param>
    /// <param name="errMsg"></param>
    private async Task CreateExceptionLog(long creatorId, string source, string errMsg)
    {
        // Each AddToCart validation failure writes a log entry here under the user's id before
        // throwing, so the source and message text are recorded even though the request then
        // fails.
        await _exceptionLogService.Create(new ZendeVio.Core.Models.ExceptionLog.Input.Create() { Source = source, ErrMsg = errMsg }, creatorId);
    }
    
    /// <summary>
    /// 加入購物車
    /// </summary>
    /// <returns></returns>
    [HttpPost]
    public async Task<object> AddToCart([FromBody] ZendeVio.Web.Models.Cart.Input.Add postBody)
    {
        // Flow: load user, validate the posted line against its product, then in one transaction
        // drop an edited line, look for a mergeable line and either grow it or insert a new one
        // with its child rows.
        var userObj = await CheckAndGetUser();
        
        if (userObj != null)
        {
            // Users of type 通路 see their own store's product data; every other user type passes
            // -1, and the same storeId is reused later for the relation lookup.
            var storeId = userObj.enType == Core.Enums.User.Type.通路 ? userObj.StoreId : -1L;
            
            var productObj = await _productService.GetOne(postBody.ProductId, storeId, true);
            if (productObj == null || productObj.Id <= 0)
            {
                await CreateExceptionLog(userObj.Id, "CartController.AddToCart", "ASE.NotExistProduct, 商品不存在");
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotExistProduct);
            }
            // The checks run in order and the first failure logs and throws, so a request with
            // several bad fields reports only the earliest one.
            if (postBody.BuyQty <= 0)
            {
                await CreateExceptionLog(userObj.Id, "CartController.AddToCart", "ASE.CartError_BuyQty, 租借數量錯誤");
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.CartError_BuyQty);
            }
            if (postBody.EN_PeriodType <= 0)
            {
                await CreateExceptionLog(userObj.Id, "CartController.AddToCart", "ASE.CartError_PeriodType, 計費方式錯誤");
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.CartError_PeriodType);
            }
            if (postBody.StartDate <= DateTime.MinValue)
            {
                await CreateExceptionLog(userObj.Id, "CartController.AddToCart", "ASE.CartError_StartDate, 租借日期（起）錯誤");
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.CartError_StartDate);
            }
            if (postBody.EndDate <= DateTime.MinValue)
            {
                await CreateExceptionLog(userObj.Id, "CartController.AddToCart", "ASE.CartError_EndDate, 租借日期（迄）錯誤");
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.CartError_EndDate);
            }

            // Only products in the configured wheelchair category must carry a positive seat
            // width; for other products a null seat width is stored as -1 further down.
            var wheelchairCateId = await _sysConfigService.GetCateId_Wheelchair();
            if (productObj.CategoryId == wheelchairCateId)
            {
                if (postBody.SeatWidthAttrId == null || postBody.SeatWidthAttrId <= 0)
                {
                    await CreateExceptionLog(userObj.Id, "CartController.AddToCart", "ASE.CartError_SeatWidth, 座寬錯誤");
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.CartError_SeatWidth);
                }
            }

            // For 必選 products the requirement counts as met when the air-mattress flag is set or
            // any supply or addition quantity is positive; e.g. supplies with quantities 0 and 2
            // add up to 2 and pass.
            if (productObj.EN_RequiredAddition == (int)Core.Enums.Product.RequiredAddition.必選)
            {
                var buyAirMattress = postBody.IsAddedAirMattress;
                if (postBody.ltSupplies != null)
                {
                    if (postBody.ltSupplies.Sum(o => o.BuyQty) > 0)
                        buyAirMattress = true;
                }
                if (postBody.ltAdditions != null)
                {
                    if (postBody.ltAdditions.Sum(o => o.BuyQty) > 0)
                        buyAirMattress = true;
                }
                if (!buyAirMattress)
                {
                    await CreateExceptionLog(userObj.Id, "CartController.AddToCart", "ASE.CartError_RequiredAddition, 加租或加購項目錯誤(未選項目)");
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.CartError_RequiredAddition);
                }
            }

            // For 組合 products, each supply quantity must be 0 or exactly BuyQty, and the total
            // must reach BuyQty; with BuyQty 2, supplies [2,0] pass, [1,1] fail the first rule and
            // [0,0] fail the total.
            if (productObj.EN_ProductType == (int)Core.Enums.Product.ProductType.組合)
            {
                if (postBody.ltSupplies == null)
                {
                    await CreateExceptionLog(userObj.Id, "CartController.AddToCart", "ASE.CartError_ComboAdditionQty, 組合品未送附屬品(ltSupplies=null)");
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.CartError_ComboAdditionQty);
                }
                if (postBody.ltSupplies.Any(o => o.BuyQty != 0 && o.BuyQty != postBody.BuyQty))
                {
                    await CreateExceptionLog(userObj.Id, "CartController.AddToCart", "ASE.CartError_ComboAdditionQty, 組合品加租部件數量須為0或等於台數");
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.CartError_ComboAdditionQty);
                }
                if (postBody.ltSupplies.Sum(o => o.BuyQty) < postBody.BuyQty)
                {
                    await CreateExceptionLog(userObj.Id, "CartController.AddToCart", "ASE.CartError_ComboAdditionQty, 組合品每台至少1件加租部件");
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.CartError_ComboAdditionQty);
                }
            }
            
            // The same id CheckAndGetUser already checked is positive, so the null-forgiving Value
            // read is covered by that earlier throw.
            var userId = _user.Id!.Value;
            // Async flow is enabled so the ambient transaction follows the awaits; the edit
            // deletion, merge and inserts commit together only when Complete runs, and any
            // exception before that leaves the scope uncompleted so disposal rolls them back.
            using (var tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            {
                // Editing is delete-then-add: the user's live line with that id and all its
                // children are soft-deleted, and the posted data then goes through the normal
                // merge-or-insert path; an id that matches nothing is ignored.
                var editCartId = postBody.EditCartId ?? 0;
                if (editCartId > 0)
                {
                    var editCart = await _cartRepo.FirstOrDefaultAsync(r => r.DeleteDatetime == null && r.Id == editCartId && r.UserId == userId);
                    if (editCart != null)
                    {
                        var expCart = await _cartRepo.Where(r => r.DeleteDatetime == null && r.ParentCartId == editCart.Id && r.UserId == userId).ToListAsync();
                        await _cartRepo.MarkDeleteRangeAsync(expCart, userId);
                        await _cartRepo.MarkDeleteAsync(editCart, userId);
                    }
                }
                
                // Only positive-quantity supplies and additions take part in matching; their
                // product ids, sorted, act as the key compared against each candidate's children.
                var postAdditions = new List<RelationItem>();
                if (postBody.ltSupplies != null)
                {
                    postAdditions.AddRange(postBody.ltSupplies.Where(x => x.BuyQty > 0));
                }
                if (postBody.ltAdditions != null)
                {
                    postAdditions.AddRange(postBody.ltAdditions.Where(x => x.BuyQty > 0));
                }
                var postIds = postAdditions.Select(r => r.ProductId).OrderBy(x => x).ToList();
                // Candidates are the user's live top-level lines with the same product, seat width
                // (null compared as -1), start and end dates, period type and air-mattress flag.
                var candidates = await _cartRepo.Where(r =>
                    r.DeleteDatetime == null &&
                    r.ParentCartId == -1 &&
                    r.UserId == userId &&
                    r.ProductId == postBody.ProductId &&
                    r.SeatWidthAttrId == (postBody.SeatWidthAttrId ?? -1) &&
                    r.StartDate == postBody.StartDate &&
                    r.EndDate == postBody.EndDate &&
                    r.EN_PeriodType == postBody.EN_PeriodType &&
                    r.IsAddedAirMattress == postBody.IsAddedAirMattress).ToListAsync();

                Cart? merged = null;
                List<Cart>? mergedOldRelations = null;

                foreach (var cand in candidates)
                {
                    // All live children are loaded, but only 加租_配件耗材 and 加購 rows enter the
                    // comparison; gift and bundle rows are kept in candRelations so they can be
                    // deleted on merge.
                    var candRelations = await _cartRepo.Where(r => r.DeleteDatetime == null && r.ParentCartId == cand.Id && r.UserId == userId).ToListAsync();
                    var candAdditions = candRelations.Where(r => r.EN_BuyType == (int)ZendeVio.Core.Enums.OrderDetail.BuyType.加租_配件耗材 || r.EN_BuyType == (int)ZendeVio.Core.Enums.OrderDetail.BuyType.加購).ToList();
                    var candIds = candAdditions.Select(r => r.ProductId).OrderBy(x => x).ToList();

                    // 加購集合必須一致
                    if (!candIds.SequenceEqual(postIds)) continue;

                    // 比對比例：Qty 的交叉比對
                    // (post.BuyQty / postBody.BuyQty) == (candItem.Qty / cand.Qty)  => post.BuyQty * cand.Qty == candItem.Qty * postBody.BuyQty
                    var allEqual = true;
                    // Example: a candidate with Qty 2 and a supply of 2 matches a post of BuyQty 1
                    // with that supply at 1, since 1*2 equals 2*1; the long casts keep the
                    // products from overflowing int.
                    foreach (var post in postAdditions)
                    {
                        // First always finds a row here, because the sorted id lists were equal
                        // just before.
                        var candItem = candAdditions.First(r =>  r.ProductId == post.ProductId);
                        long left = (long)post.BuyQty * cand.Qty;
                        long right= (long)candItem.Qty * postBody.BuyQty;
                        if (left !=  right)
                        {
                            allEqual = false;
                            break;
                        }
                    }
                    // The first candidate whose set and ratios both match is used; later
                    // candidates are not examined.
                    if (allEqual)
                    {
                        merged = cand;
                        mergedOldRelations = candRelations; // 清掉舊關聯再重建（因為 Qty 會變）
                        break;
                    }
                }

                // On merge every old child row, gifts and bundles included, is soft-deleted and
                // rebuilt from the new total quantity instead of being adjusted in place.
                if (merged != null)
                {
                    // 2) 若找到相同租期與相同加購/附件 => 合併 Qty
                    var newQty = merged.Qty + postBody.BuyQty;
                    merged.Qty = newQty;
                    await _cartRepo.UpdateAsync(merged, userId);
                    
                    // 清除舊關聯子項
                    await _cartRepo.MarkDeleteRangeAsync(mergedOldRelations!, userId);
                    
                    var ltProductRelationList = await _productService.GetProductRelationList(merged.ProductId, storeId);
                    // AddRelationItem reads merged.Qty, which already holds the new total, so gift
                    // rows are sized for the combined quantity.
                    await AddRelationItem(merged, ltProductRelationList, ZendeVio.Core.Enums.ProductRelation.RelationType.贈品, wheelchairCateId);
                    // Each posted quantity is scaled to the merged total with integer division;
                    // e.g. posted BuyQty 1 with supply 2, merged into Qty 2, gives newQty 3 and
                    // 2*3/1 = 6. BuyQty was checked positive, so the division never divides by
                    // zero.
                    var scaledSupplies = postBody.ltSupplies?
                        .Select(s => new RelationItem {
                            ProductId = s.ProductId,
                            BuyQty = (int)((long)s.BuyQty * newQty / postBody.BuyQty),
                            CategoryId = s.CategoryId
                        })
                        .ToList();
                    // Zero-quantity entries survive this projection but AddAdditionRelationItem
                    // skips them, so they create no rows.
                    List<RelationItem>? scaledAdditions = postBody.ltAdditions?
                        .Select(s => new RelationItem {
                            ProductId = s.ProductId,
                            BuyQty = (int)((long)s.BuyQty * newQty / postBody.BuyQty),
                            CategoryId = s.CategoryId
                        })
                        .ToList();
                    await AddAdditionRelationItem(merged, scaledSupplies, ZendeVio.Core.Enums.OrderDetail.BuyType.加租_配件耗材);
                    await AddAdditionRelationItem(merged, scaledAdditions, ZendeVio.Core.Enums.OrderDetail.BuyType.加購);
                    // Bundle rows are added only for 組合 products, using the same relation list
                    // fetched for the gifts.
                    if (productObj.EN_ProductType == (int)Core.Enums.Product.ProductType.組合)
                    {
                        await AddRelationItem(merged, ltProductRelationList, ZendeVio.Core.Enums.ProductRelation.RelationType.組合品, wheelchairCateId);
                    }
                }
                else
                {
                    // 3) 找不到 => 新增一筆 Cart + 子項
                    var entity = new Cart
                    {
                        ParentCartId = -1,
                        EN_BuyType = (int)ZendeVio.Core.Enums.OrderDetail.BuyType.租借_主產品,
                        ProductId = postBody.ProductId,
                        Qty = postBody.BuyQty,
                        EN_PeriodType = postBody.EN_PeriodType,
                        StartDate = postBody.StartDate,
                        EndDate = postBody.EndDate,
                        SeatWidthAttrId = (postBody.SeatWidthAttrId ?? -1),
                        UserId = userId,
                        IsAddedAirMattress = postBody.IsAddedAirMattress
                    };
                    // Children copy ParentCartId from entity.Id in setttingRelationItem, so they
                    // are built only after this add; they follow in the order gifts, supplies,
                    // additions, then bundles.
                    await _cartRepo.AddAsync(entity, userId);
                    
                    var ltProductRelationList = await _productService.GetProductRelationList(entity.ProductId, storeId);
                    await AddRelationItem(entity, ltProductRelationList, ZendeVio.Core.Enums.ProductRelation.RelationType.贈品, wheelchairCateId);
                    // 先加租部件
                    await AddAdditionRelationItem(entity, postBody.ltSupplies, ZendeVio.Core.Enums.OrderDetail.BuyType.加租_配件耗材);
                    // 再加附件
                    await AddAdditionRelationItem(entity, postBody.ltAdditions, ZendeVio.Core.Enums.OrderDetail.BuyType.加購);
                    
                    if (productObj.EN_ProductType == (int)Core.Enums.Product.ProductType.組合)
                    {
                        await AddRelationItem(entity, ltProductRelationList, ZendeVio.Core.Enums.ProductRelation.RelationType.組合品, wheelchairCateId);
                    }
                }

                tran.Complete();
            }
        }
        
        return Ok();
    }
    
    /// <summary>
    /// 新增關聯子項
    /// </summary>
    private async Task AddAdditionRelationItem(Cart cartItem, List<RelationItem>? list, ZendeVio.Core.Enums.OrderDetail.BuyType enBuyType)
    {
        // A null or empty list adds nothing, and entries with quantity zero or below are skipped;
        // wheelchairCateId is passed as null, so these rows never inherit the parent's seat width.
        if (list != null && list.Count() > 0)
        {
            foreach (var item in list)
            {
                if (item.BuyQty > 0)
                {
                    await _cartRepo.AddAsync(setttingRelationItem(item, cartItem, enBuyType, null), _user.Id!.Value);
                }
            }
        }
    }

    /// <summary>
    /// 新增關聯子項
    /// </summary>
    private async Task AddRelationItem(Cart cartItem, List<ZendeVio.Core.Models.ProductRelation.ListItem>? ltProductRelationAll, ZendeVio.Core.Enums.ProductRelation.RelationType enRelationType, long wheelchairCateId)
    {
        // Only relations of the requested type are used, and each becomes one child row under
        // cartItem, saved under the current user's id.
        if (ltProductRelationAll != null && ltProductRelationAll.Count() > 0)
        {
            var ltProductRelation = ltProductRelationAll.Where(o => o.EN_RelationType == (int)enRelationType).ToList();
            if (ltProductRelation != null && ltProductRelation.Count > 0)
            {
                foreach (var item in ltProductRelation)
                {
                    // Quantity is the relation's BundleQty times the parent line's Qty; e.g.
                    // BundleQty 2 on a line of Qty 3 gives a child row of 6.
                    var postItem = new RelationItem()
                    {
                        ProductId = item.ProductId,
                        BuyQty = item.BundleQty * cartItem.Qty,
                        CategoryId = item.CategoryId
                    };

                    // Gift relations become gift rows. Every other relation type passed here
                    // becomes a bundle row.
                    var buyType = ZendeVio.Core.Enums.OrderDetail.BuyType.租借_組合品;
                    if (enRelationType == ZendeVio.Core.Enums.ProductRelation.RelationType.贈品)
                    {
                        buyType = ZendeVio.Core.Enums.OrderDetail.BuyType.贈送_耗材;
                    }
                    var tmp = setttingRelationItem(postItem, cartItem, buyType, wheelchairCateId);
                    await _cartRepo.AddAsync(tmp, _user.Id!.Value);
                }
            }
        }
    }
    
    /// <summary>
    /// 設定設定關聯子項的值
    /// </summary>
    /// <param name="relationItem"></param>
    /// <param name="cartItem"></param>
    /// <param name="enBuyType"></param>
    /// <returns></returns>
    public static Cart setttingRelationItem(RelationItem relationItem, Cart cartItem, ZendeVio.Core.Enums.OrderDetail.BuyType enBuyType, long? wheelchairCateId)
    {
        // Period type, dates and user come from the parent, so a child always covers the same
        // rental span as its line; ParentCartId is the parent's Id, which must already be set.
        var cart = new Cart()
        {
            ParentCartId = cartItem.Id,
            EN_BuyType = (int)enBuyType,
            ProductId = relationItem.ProductId,
            Qty = relationItem.BuyQty,
            EN_PeriodType = cartItem.EN_PeriodType,
            StartDate = cartItem.StartDate,
            EndDate = cartItem.EndDate,
            UserId = cartItem.UserId,
        };

        // A child in the wheelchair category takes the parent's seat width (null becomes -1); for
        // other children SeatWidthAttrId keeps whatever the Cart constructor gives it.
        if (wheelchairCateId != null && wheelchairCateId == relationItem.CategoryId)
            cart.SeatWidthAttrId = cartItem.SeatWidthAttrId ?? -1;
        
        return cart;
    }
    
    /// <summary>
    /// 取得含有購物車資訊COre
    /// </summary>
    /// <returns></returns>
    [HttpGet]
    public async Task<OrderInfo> GetCartInfo()
    {
        // Returns a blank order form whose text fields are empty, enum choices are 0 and location
        // ids are -1, holding the cart items and the user's cash-on-delivery flags; it stays null
        // when the user record is not found.
        OrderInfo? resObj = null;
        var userObj = await CheckAndGetUser();
        
        if (userObj != null)
        {
            // Building ltCartItems also moves stale start dates forward and saves them, so reading
            // the cart info writes to the cart table.
            resObj = new OrderInfo()
            {
                EN_RentedFor = (int)ZendeVio.Core.Enums.OrderMain.RentedFor.客人租用,
                TenantName = "",
                Email = "",
                TenantMobile = "",
                TenantZipCode = "",
                TenantCounty = "",
                TenantCity = "",
                TenantAddress = "",
                EN_PayMethod = 0 /* 未選 */,
                EN_ShippingMethod = 0 /* 未選 */,
                Delivery = new ZendeVio.Core.Models.Order.DeliveryObj()
                {
                    MarketId = -1,
                    StoreId = -1,
                    Receiver =  "",
                    Mobile = "",
                    ZipCode =  "",
                    County =  "",
                    City =  "",
                    Address =  "",
                    FreightAreaId = -1,
                },
                ltCartItems = await ltCartItems(userObj.isCodConsumableFee),
                IsCodConsumableFee = userObj.isCodConsumableFee,
                IsCodFreight = userObj.isCodFreight,
                Invoice = new ZendeVio.Core.Models.Order.InvoiceObj()
                {
                    EN_InvoiceType = 0 /* 未選 */,
                    EN_BillType = 0 /* 未選 */,
                    Receiver =  "",
                    Mobile = "",
                    ZipCode =  "",
                    County =  "",
                    City =  "",
                    Address =  "",
                },
                BedFreightTypeId = await _sysConfigService.GetBedFreightTypeId(),
                Remark = "",
            };
        }

        return resObj;
    }

    /// <summary>
    /// 取得購物車商品清單
    /// </summary>
    /// <returns></returns>
    private async Task<List<CartItem>> ltCartItems(bool isCodConsumableFee)
    {
        // Writes a separator, then further down the generated SQL, to the debug log on every
        // listing call.
        Velvevio.Debug.AppendLog("==================================== CartController.ltCartItems() ===============================================", true, null);
        
        var userObj = await CheckAndGetUser();
        if (userObj != null)
        {
            // Any live top-level line that starts before tomorrow, including one starting today,
            // is moved to start tomorrow.
            var userIdForShift = _user.Id!.Value;
            var storeId = userObj.enType == Core.Enums.User.Type.通路 ? userObj.StoreId : -1L;
            var newStart = DateTime.Today.AddDays(1);
            var affectedCarts = await _cartRepo.Where(r =>
                    r.DeleteDatetime == null &&
                    r.UserId == userIdForShift &&
                    r.ParentCartId == -1 &&
                    r.StartDate < newStart)
                .ToListAsync();

            foreach (var expCart in affectedCarts)
            {
                // 計算要加的天數 (保證 ≥1)
                int days = OrderHelper.PeriodQty(
                    expCart.EN_PeriodType,
                    expCart.StartDate,
                    expCart.EndDate
                );
                
                // The period count from PeriodQty is kept, with 1 as the floor, and GetEndDate
                // rebuilds EndDate from tomorrow for that many periods, so the length is kept
                // rather than the old end date.
                if (days <= 0)
                    days = 1;

                // 更新 StartDate 與 EndDate
                expCart.StartDate = newStart;
                expCart.EndDate = OrderHelper.GetEndDate(newStart, expCart.EN_PeriodType, days);

                await _cartRepo.UpdateAsync(expCart, userIdForShift);

                // 再抓出它底下所有附屬(Supplies/Additions)，只改日期不改 SeatWidth
                var children = await _cartRepo.Where(r =>
                        r.DeleteDatetime == null &&
                        r.UserId == userIdForShift &&
                        r.ParentCartId == expCart.Id)
                    .ToListAsync();

                // Children get the parent's new dates so the line and its child rows stay aligned;
                // seat width and quantities are left unchanged.
                foreach (var child in children)
                {
                    // 改子項日期
                    child.StartDate = expCart.StartDate;
                    child.EndDate = expCart.EndDate;
                }

                // Children are saved in one range call, skipped when the line has none.
                if (children.Count > 0)
                    await _cartRepo.UpdateRangeAsync(children, userIdForShift);
            }
            
            // Parent and child rows are both returned; the inner join drops any cart row whose
            // product is soft-deleted, and the relation, attribute and stock lists start empty for
            // the helper to fill.
            var query =
                from cart in _cartRepo.ReadOnly()
                where cart.DeleteDatetime == null
                      && cart.UserId == (long)_user.Id!
                join prod in _productMainRepo.ReadOnly()
                      .Where(r => r.DeleteDatetime == null)
                  on cart.ProductId equals prod.Id
                select new CartItem
                {
                    CartId = cart.Id,
                    ParentCartId = cart.ParentCartId,
                    EN_BuyType = cart.EN_BuyType,
                    CategoryId = prod.CategoryId,
                    ProductId = cart.ProductId,
                    Qty = cart.Qty,
                    EN_PeriodType = cart.EN_PeriodType,
                    StartDate = cart.StartDate,
                    EndDate = cart.EndDate,
                    SeatWidthAttrId= cart.SeatWidthAttrId,
                    ltGifts = new List<ZendeVio.Core.Models.ProductRelation.ListItem>(),
                    ltBundles = new List<ZendeVio.Core.Models.ProductRelation.ListItem>(),
                    ltSupplies = new List<ZendeVio.Core.Models.ProductRelation.ListItem>(),
                    ltAdditions = new List<ZendeVio.Core.Models.ProductRelation.ListItem>(),
                    ltSeatWidthAttrs = new List<ZendeVio.Core.Models.ProductAttributes.ListItem>(),
                    EN_ProductType = prod.EN_ProductType,
                    ProductName = prod.Name,
                    ProductCode = prod.ProductCode,
                    FreightTypeId = prod.FreightTypeId,
                    SalePrice = prod.SalePrice,
                    MonthlyCharge = prod.MonthlyCharge,
                    WeeklyCharge = prod.WeeklyCharge,
                    SalePriceCost = prod.SalePriceCost,
                    MonthlyCost = prod.MonthlyCost,
                    WeeklyCost = prod.WeeklyCost,
                    EN_RequiredAddition = prod.EN_RequiredAddition,
                    Deposit = prod.Deposit,
                    ConsumableFee = prod.ConsumableFee,
                    CoverImage = prod.CoverImage,
                    IsCodConsumableFee = isCodConsumableFee,
                    IsAddedAirMattress = cart.IsAddedAirMattress,
                    Stocks = new List<ZendeVio.Core.Models.Stock.ListItem>(),
                };
            
            // ToQueryString only renders the SQL text for the log; the query itself runs at
            // ToListAsync.
            var dbSql = query.ToQueryString();
            Velvevio.Debug.AppendLog(dbSql + "\r\n", false, null);

            var ltCartItems = await query.ToListAsync();
            // Product ids from the cart are extended with every related product id and
            // de-duplicated, so custom prices, stock and reservations are each fetched once for
            // the whole cart.
            if (ltCartItems != null && ltCartItems.Count() > 0)
            {
                // 關聯商品
                var ltProductIds = ltCartItems.Select(o => o.ProductId).ToList();
                var ltProductRelationAll = await _productService.GetProductRelationList(ltProductIds, storeId);
                if (ltProductRelationAll != null && ltProductRelationAll.Count > 0)
                {
                    ltProductIds.AddRange(ltProductRelationAll.Select(o => o.ProductId).ToList());
                }
                
                ltProductIds = ltProductIds.Distinct().ToList();
                
                // 客製化商品價
                var ltCustomizeProductPrices = await _productService.GetCustomizeProductPrices(ltProductIds, storeId);
                
                // 庫存設定 & 門店庫存
                var ltStockAll = await _stockService.GetStocks(ltProductIds, ZendeVio.Core.Enums.Stock.Status.可租用, -1);
                // Store stock is fetched by storeId alone, while general stock and reservations
                // use the product list, 可租用 stock only, and -1 as the last argument.
                var ltStoreStockAll = await _stockService.GetStoreStocks(storeId);
                
                // 預約庫存明細
                var ltReservedDetailAll = await _orderService.GetReservedOrderDetails(ltProductIds, -1);

                // 輪椅類別ID
                var wheelchairCateId = await _sysConfigService.GetCateId_Wheelchair();
                // 電動床類別ID
                var electricBedCateId = await _sysConfigService.GetCateId_ElectricBed();
                // 輪椅座寬屬性
                var ltSeatWidthAttrAll = await _productService.GetltAttributes(ZendeVio.Core.Enums.ProductAttributes.Type.座寬, null);
                
                // The helper receives every cart row plus all lookup data and builds the final
                // item list from them.
                var cart = new ZendeVio.Web.Helpers.Cart()
                {
                    ltCartItemAll = ltCartItems,
                    ltRelationAll = ltProductRelationAll,
                    ltCustomizeProductPrices = ltCustomizeProductPrices,
                    ltStockAll = ltStockAll,
                    ltStoreStockAll = ltStoreStockAll,
                    ltReservedDetailAll = ltReservedDetailAll,
                    WheelchairCateId = wheelchairCateId,
                    ElectricBedCateId = electricBedCateId,
                    ltSeatWidthAttrAll = ltSeatWidthAttrAll
                };

                return cart.ltCartItems();
            }
        }
        
        // An empty list is returned when the user record is missing or the cart has no rows that
        // pass the product join.
        return new List<CartItem>();
    }
    
    /// <summary>
    /// 刪除一筆購物車
    /// </summary>
    /// <param name="id">ID</param>
    /// <returns></returns>
    /// <exception cref="CustomException{ApiStatus}"></exception>
    [HttpDelete]
    public async Task<IActionResult> Delete([FromQuery] long id)
    {
        // Unlike CheckAndGetUser, a missing login here is reported as NotAuth.
        if (_user == null || _user.Id <= 0)
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotAuth);
        
        // Only the caller's own live row can be found, so another user's id gives NotFound.
        var cart = await _cartRepo.FirstOrDefaultAsync(r => r.DeleteDatetime == null && r.UserId == (long)_user.Id! && r.Id == id);
        if (cart == null)
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

        // Child rows are soft-deleted before their parent; passing the id of a child row removes
        // just that row, since nothing points to it.
        var expCart = await _cartRepo.Where(r => r.DeleteDatetime == null && r.UserId == (long)_user.Id! && r.ParentCartId == cart.Id).ToListAsync();
        await _cartRepo.MarkDeleteRangeAsync(expCart!, _user.Id!.Value);
        await _cartRepo.MarkDeleteAsync(cart, _user.Id!.Value);
        
        return Ok();
    }

    /// <summary>
    /// 取得購物車的商品數量
    /// </summary>
    /// <returns></returns>
    /// <exception cref="CustomException{ApiStatus}"></exception>
    [HttpGet]
    public async Task<object> GetCartItemsQty()
    {
        if (_user == null || _user.Id <= 0)
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotAuth);
        
        // Only top-level lines are counted, so a line with gifts and additions still counts as
        // one.
        var cartItemsQty = await _cartRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.UserId == (long)_user.Id! && r.ParentCartId == -1).CountAsync();

        return cartItemsQty;
    }
    
    /// <summary>
    /// 試算金額
    /// </summary>
    /// <returns></returns>
    [HttpPost]
    public async Task<object> Calculate([FromBody] OrderInfo postBody)
    {
        var userObj = await CheckAndGetUser();
        if (userObj != null)
        {
            // postBody is copied into a fresh dto through ConvertHelper.Reflection along with the
            // names of the freight, subtotal, fee, deposit, total and store-shipping fields, which
            // HandleFreightage is then run to fill.
            var dto = new OrderInfo();
            ConvertHelper.Reflection(dto, postBody, new List<string>() {
                "Freightage", "SubTotal", "ConsumableFee", "Deposit", "SuppliesTotal", "AdditionsTotal", "Total", "IsAllowShippingToStore"
            });

            // Both cash-on-delivery flags are overwritten from the stored user record, on the
            // order and on every cart item, so values sent by the client have no effect.
            dto.IsCodConsumableFee = userObj.isCodConsumableFee;
            dto.IsCodFreight = userObj.isCodFreight;
            if (dto.ltCartItems != null && dto.ltCartItems.Count > 0)
            {
                foreach (var cartItem in dto.ltCartItems)
                {
                    cartItem.IsCodConsumableFee = userObj.isCodConsumableFee;
                }
            }

            var storeId = userObj.enType == Core.Enums.User.Type.通路 ? userObj.StoreId : -1L;
            // 注意這裡的門店與市場值必須取自使用者資料，非常非常重要，絕對不要去vuejs掛前端參數決定最後價格
            await dto.HandleFreightage(_freightService, storeId, userObj.MarketId);

            return dto;
        }

        // Without a user record a bare Ok result is returned instead of an order.
        return Ok();
    }

    /// <summary>
    /// 取得超過N樓要多收樓層費的資訊
    /// </summary>
    /// <returns></returns>
    [HttpGet]
    public async Task<object> GetFloorFees()
    {
        var userObj = await CheckAndGetUser();
        if (userObj != null)
        {
            // Store and market again come from the user record, and each floor fee is reduced to
            // an object with only floor and fee.
            var storeId = userObj.enType == Core.Enums.User.Type.通路 ? userObj.StoreId : -1L;
            var ltFloorFees = await _freightService.GetFloorFees(storeId, userObj.MarketId);
            return ltFloorFees.Select(o => new { floor = o.Floor, fee = o.Fee }).ToList();
        }
        return Ok();
    }
}
