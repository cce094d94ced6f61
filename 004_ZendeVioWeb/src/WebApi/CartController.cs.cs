/*
 * Runs the shopping cart API for the signed-in user. Cart rows form a two-level tree: the main
 * product row has ParentCartId -1, and each bundle, gift, supplies or addition row points to the
 * Id of its main row. AddToCart checks the request, then, inside one transaction, soft-deletes an
 * earlier row for the same product with its children and inserts the new tree. GetCartInfo joins
 * the cart rows with products and hands them, with prices, stock and relation data, to a helper
 * that builds the item list. Delete, GetCartItemsQty and Calculate act on the same rows, keyed by
 * the inherited _user.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using Infrastructure.DBContext;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using ZendeVio.Web.Models.Cart.Input;
using ZendeVio.Web.Models.Cart.Output;
using Velvevio;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Enums.ProductRelation;
using ZendeVio.Core.Models.Order;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System;
using System.Transactions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Routing.Constraints;
using ZendeVio.Web.Service;

namespace ZendeVio.Web.WebApi
{
    /// <summary>
    /// Every action reads the inherited _user, which must hold a positive Id before cart rows are
    /// read or written, because all cart queries filter on that user id.
    /// </summary>
    public class CartController : BaseApiController
    {
        #region Init

        /// <summary>
        /// Product repository; only ltCartItems uses it, as the product side of the cart join.
        /// </summary>
        private readonly IRepository<ProductMain> _productMainRepo;
        /// <summary>
        /// Cart rows are soft-deleted through MarkDelete*, so every query here filters on
        /// DeleteDatetime == null to see only live rows.
        /// </summary>
        private readonly IRepository<Cart> _cartRepo;
        private readonly IUserService _userService;
        private readonly IProductService _productService;
        private readonly IFreightService _freightService;
        private readonly IOrderService _orderService;
        private readonly IStockService _stockService;
        private readonly IStoreService _storeService;
        private readonly ISysConfigService _sysConfigService;
        private readonly IExceptionLogService _exceptionLogService;
        public CartController(
            IRepository<ProductMain> productMainRepo,
            IRepository<Cart> cartRepo,
            IUserService userService,
            IProductService productService,
            IFreightService freightService,
            IOrderService orderService,
            IStockService stockService,
            IStoreService storeService,
            ISysConfigService sysConfigService,
            IExceptionLogService exceptionLogService
            )
        {
            this._productMainRepo = productMainRepo;
            this._cartRepo = cartRepo;
            this._userService = userService;
            this._productService = productService;
            this._freightService = freightService;
            this._orderService = orderService;
            this._stockService = stockService;
            this._storeService = storeService;
            this._sysConfigService = sysConfigService;
            this._exceptionLogService = exceptionLogService;
        }

        #endregion

        #region Common

        /// <summary>
        /// Throws UserNotFound when there is no login or the Id is not positive; otherwise it loads
        /// the full user record, whose StoreId, MarketId and COD flags the actions use. Callers
        /// still test the result for null and then return without doing any cart work.
        /// </summary>
        private async Task<User> CheckAndGetUser()
        {
            //Check
            if (this._user == null || this._user.Id <= 0)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.UserNotFound);

            //Get User Data
            User user = await this._userService.GetUser((long)this._user.Id);
            return user;
        }

        /// <summary>
        /// Records a validation failure against the user before the matching CustomException is
        /// thrown, so each rejected request leaves a log row with its source and message.
        /// </summary>
        private async Task CreateExceptionLog(long creatorId, string source, string errMsg)
        {
            await this._exceptionLogService.Create(new Core.Models.ExceptionLog.Input.Create
            {
                Source = source,
                ErrMsg = errMsg
            }, creatorId);
        }

        #endregion

        /// <summary>
        /// 加入購物車
        /// </summary>
        [HttpPost]
        public async Task<object> AddToCart([FromBody] Add postBody)
        {
            //登入檢查和取得登入會員資料
            var userObj = await CheckAndGetUser();
            // With no user record the action skips all work and still returns Ok.
            if (userObj != null)
            {
                // The user's store scopes the product lookup and the relation list, so a product
                // that is not available to that store fails as NotExistProduct.
                var storeId = userObj.StoreId;

                //商品存不存在
                var productObj = await this._productService.GetOne(postBody.ProductId, storeId, true);
                // A missing product, or one returned with a non-positive Id, is logged and
                // rejected before any quantity or date check runs.
                if (productObj == null || productObj.Id <= 0)
                {
                    await this.CreateExceptionLog(userObj.Id, "CartController.AddToCart", "ASE.NotExistProduct, 商品不存在");
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotExistProduct);
                }

                //基本檢查
                if (postBody.BuyQty <= 0)
                {
                    await this.CreateExceptionLog(userObj.Id, "CartController.AddToCart", "ASE.CartError_BuyQty, 租借數量錯誤");
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.CartError_BuyQty);
                }

                // The period type must be a positive enum value; 0 is what an omitted field binds
                // to.
                if (postBody.EN_PeriodType <= 0)
                {
                    await this.CreateExceptionLog(userObj.Id, "CartController.AddToCart", "ASE.CartError_PeriodType, 計費方式錯誤");
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.CartError_PeriodType);
                }

                // DateTime.MinValue is the default for an omitted date, so this rejects a missing
                // StartDate. The next check does the same for EndDate.
                if (postBody.StartDate <= DateTime.MinValue)
                {
                    await this.CreateExceptionLog(userObj.Id, "CartController.AddToCart", "ASE.CartError_StartDate, 租借日期（起）錯誤");
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.CartError_StartDate);
                }

                if (postBody.EndDate <= DateTime.MinValue)
                {
                    await this.CreateExceptionLog(userObj.Id, "CartController.AddToCart", "ASE.CartError_EndDate, 租借日期（迄）錯誤");
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.CartError_EndDate);
                }

                var wheelchairCateId = await this._sysConfigService.GetCateId_Wheelchair();
                // Only products in the configured wheelchair category need a seat width; for other
                // categories SeatWidthAttrId is stored as sent.
                if (productObj.CategoryId == wheelchairCateId)
                {
                    if (postBody.SeatWidthAttrId <= 0)
                    {
                        await this.CreateExceptionLog(userObj.Id, "CartController.AddToCart", "ASE.CartError_SeatWidth, 座寬錯誤");
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.CartError_SeatWidth);
                    }
                }

                //主商品有加租時需檢查
                if (productObj.EN_RequiredAddition == 1)
                {
                    // A product with EN_RequiredAddition == 1 needs at least one extra: the air
                    // mattress flag, or supplies whose quantities sum above zero, or additions
                    // whose quantities do. Example: supplies with BuyQty 0 and 2 sum to 2, so the
                    // request passes even without the mattress flag.
                    bool isOkay = postBody.IsAddedAirMattress;
                    if (postBody.ltSupplies != null)
                    {
                        if (postBody.ltSupplies.Sum(o => o.BuyQty) > 0)
                            isOkay = true;
                    }
                    if (postBody.ltAdditions != null)
                    {
                        if (postBody.ltAdditions.Sum(o => o.BuyQty) > 0)
                            isOkay = true;
                    }

                    // None of the three sources gave an extra, so the request is logged and
                    // rejected.
                    if (!isOkay)
                    {
                        await this.CreateExceptionLog(userObj.Id, "CartController.AddToCart", "ASE.CartError_RequiredAddition, 加租或加購項目錯誤(未選項目)");
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.CartError_ProductRelation);
                    }
                }

                // Same id that CheckAndGetUser used to load userObj; it is reused for every row
                // written below.
                var userId = (long)this._user.Id;

                // TransactionScopeAsyncFlowOption.Enabled lets the ambient transaction flow across
                // the awaits below. If an exception is thrown before Complete, disposing the scope
                // rolls back the deletes and inserts together.
                using (TransactionScope tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                {
                    //Remove old data
                    var cart = await this._cartRepo.FirstOrDefaultAsync(r => r.DeleteDatetime == null
                                                                          && r.ProductId == postBody.ProductId
                                                                          && r.UserId == userId);
                    // Finds the first live row for this product and user and replaces it. Its
                    // children (ParentCartId == its Id) go first, then the row itself, so adding
                    // the same product again replaces the earlier selection instead of stacking a
                    // second copy.
                    if (cart != null)
                    {
                        var ltCartItems = await this._cartRepo.Where(r => r.DeleteDatetime == null
                                                                       && r.ParentCartId == cart.Id
                                                                       && r.UserId == userId)
                                                              .ToListAsync();
                        // Children are soft-deleted before their parent so no live child is left
                        // pointing at a deleted parent.
                        await this._cartRepo.MarkDeleteRangeAsync(ltCartItems, (long)this._user.Id);

                        await this._cartRepo.MarkDeleteAsync(cart, (long)this._user.Id);
                    }

                    //add Cart Item
                    var entity = new Cart
                    {
                        ParentCartId = -1,
                        EN_BuyType = (int)OrderDetail.BuyType.MainProduct,
                        ProductId = postBody.ProductId,
                        Qty = postBody.BuyQty,
                        EN_PeriodType = postBody.EN_PeriodType,
                        StartDate = postBody.StartDate,
                        EndDate = postBody.EndDate,
                        IsAddedAirMattress = postBody.IsAddedAirMattress,
                        SeatWidthAttrId = postBody.SeatWidthAttrId,
                        UserId = userId
                    };
                    // The main row is inserted before any child because setttingRelationItem
                    // copies entity.Id into each child's ParentCartId.
                    await this._cartRepo.AddAsync(entity, userId);

                    //Add Related Items
                    var ltProductRelationList = await this._productService.GetProductRelationList(entity.ProductId, storeId);

                    // Bundle items from the product relations are added first, then the
                    // user-chosen supplies and additions from the request.
                    await this.AddRelationItem(entity, ltProductRelationList, ProductRelation.RelationType.Bundle, wheelchairCateId);

                    await this.AddAdditionRelationItem(entity, postBody.ltSupplies, OrderDetail.BuyType.SuppliesItem);
                    await this.AddAdditionRelationItem(entity, postBody.ltAdditions, OrderDetail.BuyType.AdditionsItem);

                    // Gift relations are added only when the main product's type is Regular; other
                    // product types get bundles but no gifts.
                    if (productObj.EN_ProductType == (int)ProductMain.ProductType.Regular)
                        await this.AddRelationItem(entity, ltProductRelationList, ProductRelation.RelationType.Gift, wheelchairCateId);

                    tran.Complete();
                }
            }
            return Ok();
        }

        /// <summary>
        /// Adds the user-selected extras as children of cartItem. Entries with BuyQty &lt;= 0 are
        /// skipped, so an unchecked option sent with quantity 0 leaves no row. Passing a null
        /// category id means these rows never inherit the seat width.
        /// </summary>
        private async Task AddAdditionRelationItem(Cart cartItem, List<Web.Models.Cart.Input.RelationItem> list, OrderDetail.BuyType enBuyType)
        {
            if (list != null && list.Count > 0)
            {
                foreach (var item in list)
                {
                    if (item.BuyQty > 0)
                        await this._cartRepo.AddAsync(setttingRelationItem(item, cartItem, enBuyType, null), (long)this._user.Id);
                }
            }
        }

        /// <summary>
        /// Adds the relations of one type as children, each quantity scaled by the main quantity.
        /// Example: BundleQty 2 with a main Qty of 3 gives a child Qty of 6. The Bundle type maps
        /// to BundleItem and any other type maps to GiftItem.
        /// </summary>
        private async Task AddRelationItem(Cart cartItem, List<Core.Models.ProductRelation.ListItem> ltProductRelationAll, ProductRelation.RelationType enRelationType, long wheelchairCateId)
        {
            if (ltProductRelationAll != null && ltProductRelationAll.Count > 0)
            {
                var ltRelatedItem = ltProductRelationAll.Where(o => o.EN_RelationType == (int)enRelationType).ToList();
                if (ltRelatedItem != null && ltRelatedItem.Count > 0)
                {
                    foreach (var x in ltRelatedItem)
                    {
                        var item = new RelationItem
                        {
                            ProductId = x.ProductId,
                            BuyQty = x.BundleQty * cartItem.Qty,
                            CategoryId = x.CategoryId
                        };

                        OrderDetail.BuyType buyType = OrderDetail.BuyType.GiftItem;
                        if (enRelationType == ProductRelation.RelationType.Bundle)
                            buyType = OrderDetail.BuyType.BundleItem;

                        await this._cartRepo.AddAsync(setttingRelationItem(item, cartItem, buyType, wheelchairCateId), (long)this._user.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a child row that copies the parent's period type, dates and user, so every child
        /// shares the main item's rental window. The seat width is copied only when a wheelchair
        /// category id is passed and the item's CategoryId equals it. Example: a bundled part in
        /// the wheelchair category gets the main row's SeatWidthAttrId, while a cushion in another
        /// category gets none.
        /// </summary>
        public static Cart setttingRelationItem(RelationItem relationItem, Cart cartItem, OrderDetail.BuyType enBuyType, long? wheelchairCateId)
        {
            var output = new Cart
            {
                ParentCartId = cartItem.Id,
                EN_BuyType = (int)enBuyType,
                ProductId = relationItem.ProductId,
                Qty = relationItem.BuyQty,
                EN_PeriodType = cartItem.EN_PeriodType,
                StartDate = cartItem.StartDate,
                EndDate = cartItem.EndDate,
                UserId = cartItem.UserId
            };

            if (wheelchairCateId != null && wheelchairCateId == relationItem.CategoryId)
                output.SeatWidthAttrId = cartItem.SeatWidthAttrId;

            return output;
        }

        /// <summary>
        /// 取得購物車內容物
        /// </summary>
        [HttpGet]
        public async Task<OrderInfo> GetCartInfo()
        {
            // Stays null, and is returned as null, when no user record is loaded.
            OrderInfo resObj = null;

            var userObj = await this.CheckAndGetUser();
            if (userObj != null)
            {
                // The form starts blank: empty strings and -1 for every id and enum. Only the cart
                // items, the two COD flags and the bed freight type id come from stored data.
                resObj = new OrderInfo
                {
                    EN_RentedFor = (int)Order.RentedFor.Self,
                    TenantName = "",
                    Email = "",
                    TenantMobile = "",
                    TenantZipCode = "",
                    TenantCounty = "",
                    TenantCity = "",
                    TenantAddress = "",
                    EN_PayMethod = -1,
                    EN_ShippingMethod = -1,
                    Delivery = new DeliveryObj
                    {
                        MarketId = -1,
                        StoreId = -1,
                        Receiver = "",
                        Mobile = "",
                        ZipCode = "",
                        County = "",
                        City = "",
                        Address = "",
                        FreightAreaId = -1
                    },
                    ltCartItems = await ltCartItems(userObj.isCodConsumableFee),
                    IsCodConsumableFee = userObj.isCodConsumableFee,
                    IsCodFreight = userObj.isCodFreight,
                    Invoice = new InvoiceObj
                    {
                        EN_InvoiceType = -1,
                        EN_BillType = -1,
                        Receiver = "",
                        Mobile = "",
                        ZipCode = "",
                        County = "",
                        City = "",
                        Address = ""
                    },
                    BedFreightTypeId = await this._sysConfigService.GetBedFreightTypeId(),
                    Remark = ""
                };
            }

            return resObj;
        }

        /// <summary>
        /// Returns an empty list, never null, when there is no user or the cart is empty. It loads
        /// the user again, joins live cart rows with live products, then collects the lookup data
        /// the Web.Helpers.Cart helper needs.
        /// </summary>
        private async Task<List<CartItem>> ltCartItems(bool isCodConsumableFee)
        {
            List<CartItem> ltOutput = null;

            // Debug trace: this header, then the generated SQL of the join below, is appended to
            // the Velvevio debug log.
            Velvevio.Debug.AppendLog("==================================== CartController.ltCartItems() ===============================================", true);

            var user = await this.CheckAndGetUser();
            if (user != null)
            {
                var _storeId = user.StoreId;
                // The inner join drops any cart row whose product is soft-deleted. Parent and
                // child rows are both returned with their ParentCartId. ltGifts, ltBundles,
                // ltSupplies, ltAdditions, ltSeatWidthAttrs and Stocks start empty and are not
                // filled in this method.
                var cartItemQuery = this._cartRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.UserId == (long)this._user.Id)
                                                                   .Join(this._productMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null),
                                                                         cart => cart.ProductId, prod => prod.Id,
                                                                         (cart, prod) => new CartItem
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
                                                                             SeatWidthAttrId = cart.SeatWidthAttrId,

                                                                             ltGifts = new(),
                                                                             ltBundles = new(),
                                                                             ltSupplies = new(),
                                                                             ltAdditions = new(),

                                                                             ltSeatWidthAttrs = new(),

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
                                                                             Stocks = new()
                                                                         });

                // ToQueryString renders the translated SQL without running it; the query runs on
                // the next line.
                Velvevio.Debug.AppendLog(cartItemQuery.ToQueryString() + "\r\n", false);

                var ltCartItemAll = await cartItemQuery.ToListAsync();

                if (ltCartItemAll != null && ltCartItemAll.Count > 0)
                {
                    // The id list starts with the products already in the cart. Ids of related
                    // products are added next, so their prices and stock are fetched too even when
                    // they are not yet in the cart.
                    var ltProductIdAll = ltCartItemAll.Select(o => o.ProductId).ToList();

                    //Product relation 囊括加租、加購、禮贈、套組項目
                    var ltProductRelationAll = await this._productService.GetProductRelationList(ltProductIdAll, _storeId);
                    if (ltProductRelationAll != null && ltProductRelationAll.Count > 0)
                        ltProductIdAll.AddRange(ltProductRelationAll.Select(o => o.ProductId).ToList());
                    // Distinct removes repeats, for example a product that is both in the cart and
                    // a relation of another cart item.
                    ltProductIdAll = ltProductIdAll.Distinct().ToList();

                    //自訂價格
                    var ltCustomizeProductPrices = await this._productService.GetCustomizeProductPrices(ltProductIdAll, _storeId);

                    //取得在倉總庫存
                    var ltStockAll = await this._stockService.GetStocks(ltProductIdAll, Stock.Status.NotRented, _storeId);

                    //取得門市總庫存
                    var ltStoreStockAll = await this._stockService.GetStoreStocks(_storeId);

                    //取得已預留的庫存
                    var ltReservedDetailAll = await this._orderService.GetReservedOrderDetails(ltProductIdAll);

                    //配件 - 座寬
                    var wheelchairCateId = await this._sysConfigService.GetCateId_Wheelchair();
                    // All seat width attributes are loaded, to be matched later against cart rows
                    // in the wheelchair category.
                    var ltSeatWidthAttrAll = await this._productService.GetltAttributes(ProductAttributes.Type.SeatWidth);

                    //配件 - 加租類型: 床墊
                    var electricBedCateId = await this._sysConfigService.GetCateId_ElectricBed();

                    // Every lookup list and the two category ids go into the helper, and its
                    // ltCartItems() result is returned as the cart.
                    var cart = new Web.Helpers.Cart
                    {
                        ltCartItemAll = ltCartItemAll,
                        ltRelationAll = ltProductRelationAll,
                        ltCustomizeProductPrices = ltCustomizeProductPrices,
                        ltStockAll = ltStockAll,
                        ltStoreStockAll = ltStoreStockAll,
                        ltReservedDetailAll = ltReservedDetailAll,
                        WheelchairCateId = wheelchairCateId,
                        ElectricBedCateId = electricBedCateId,
                        ltSeatWidthAttrAll = ltSeatWidthAttrAll
                    };
                    ltOutput = cart.ltCartItems();
                    return ltOutput;
                }
            }

            ltOutput = new List<CartItem>();
            return ltOutput;
        }

        /// <summary>
        /// 清除購物車品項
        /// </summary>
        [HttpDelete]
        public async Task<IActionResult> Delete([FromQuery] long id)
        {
            // Unlike CheckAndGetUser, this rejects a missing login with NeedLogin and never loads
            // the user record.
            if (this._user == null || this._user.Id <= 0)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NeedLogin);

            // The id must name a live row owned by the current user; another user's id, or an
            // already deleted one, gives NotExistOrExpired.
            var cart = await this._cartRepo.FirstOrDefaultAsync(r => r.DeleteDatetime == null && r.UserId == (long)this._user.Id && r.Id == id);
            if (cart == null)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotExistOrExpired);

            // Rows parented to the target row are soft-deleted first, then the row itself, the
            // same order AddToCart uses when it replaces an item.
            var ltAssignRelItemAll = await this._cartRepo.Where(r => r.DeleteDatetime == null && r.UserId == (long)this._user.Id && r.ParentCartId == cart.Id).ToListAsync();
            await this._cartRepo.MarkDeleteRangeAsync(ltAssignRelItemAll, (long)this._user.Id);

            await this._cartRepo.MarkDeleteAsync(cart, (long)this._user.Id);

            return Ok();
        }

        [HttpGet]
        public async Task<object> GetCartItemsQty()
        {
            if (this._user == null || this._user.Id <= 0)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NeedLogin);

            // Counts only top-level rows (ParentCartId -1), so bundles, gifts, supplies and
            // additions add nothing. Example: a wheelchair with two bundle parts counts as 1.
            var output = await this._cartRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.UserId == (long)this._user.Id && r.ParentCartId == (long)-1).CountAsync();
            return output;
        }

        [HttpPost]
        public async Task<object> Calculate([FromBody] Web.Models.Cart.Output.OrderInfo postBody)
        {
            var userObj = await CheckAndGetUser();
            if (userObj != null)
            {
                var dto = new Web.Models.Cart.Output.OrderInfo();
                // Copies postBody into a fresh dto through ConvertHelper.Reflection; the name list
                // singles out the computed totals and the store-shipping flag.
                ConvertHelper.Reflection(dto, postBody, new() { "Freightage", "SubTotal", "ConsumableFee", "Deposit", "SuppliesTotal", "AdditionsTotal", "Total" , "IsAllowShippingToStore" });
                // The COD flags are taken from the stored user record, not from the request. The
                // loop below sets the same consumable-fee flag on every cart item.
                dto.IsCodConsumableFee = userObj.isCodConsumableFee;
                dto.IsCodFreight = userObj.isCodFreight;
                if (dto.ltCartItems != null && dto.ltCartItems.Count > 0)
                {
                    foreach (var x in dto.ltCartItems)
                    {
                        x.IsCodConsumableFee = userObj.isCodConsumableFee;
                    }
                }

                // Freight is worked out with the user's store and market ids, and the dto is
                // returned with whatever HandleFreightage sets.
                await dto.HandleFreightage(this._freightService, userObj.StoreId, userObj.MarketId);
                return dto;
            }
            // Reached only when no user record is loaded; it returns an empty Ok result instead of
            // an order.
            return Ok();
        }
    }
}
