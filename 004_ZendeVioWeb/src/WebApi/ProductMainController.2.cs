/*
 * Returns storefront products with available quantities worked out per product. Both endpoints
 * resolve the logged-in user's store through CheckAndGetUser. They then fetch related products,
 * available stock for that store and reserved order details for the product ids plus their related
 * ids, and pass these batch lists to StockUtil.Item to derive quantities. GetList filters by
 * category, billing period and keyword and pages the result. GetOne adds store stock, relation
 * groups, seat-width attributes and an electric-bed flag, and only for a logged-in user. Anonymous
 * callers get storeId -1 in GetList and a null result from GetOne.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Models;
using ZendeVio.Core.Entities;
using ZendeVio.Web.Models.ProductMain.Output;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Extensions;
using ZendeVio.Core.Helpers.ProductHelper;
using ZendeVio.Core;

namespace ZendeVio.Web.WebApi;

public class ProductMainController : BaseApiController
{
    private readonly IRepository<ProductMain> _productRepo;
    private readonly IRepository<ProductCategory> _productCategoryRepo;
    private readonly IProductService _productService;
    private readonly IOrderService _orderService;
    private readonly IStockService _stockService;
    private readonly IUserService _userService;
    private readonly ISysConfigService _sysConfigService;
    public ProductMainController(IRepository<ProductMain> productRepo, IRepository<ProductCategory> productCategoryRepo, IProductService productService, IOrderService orderService, IStockService stockService, IUserService userService, ISysConfigService sysConfigService)
    {
        _productRepo = productRepo;
        _productCategoryRepo = productCategoryRepo;
        _productService = productService;
        _orderService = orderService;
        _stockService = stockService;
        _userService = userService;
        _sysConfigService = sysConfigService;
    }

    #region Helper: CheckAndGetUser
    /// <summary>
    /// Yields null when there is no login user (_user null or Id not above 0). Otherwise it returns
    /// whatever GetUser returns.
    /// </summary>
    private async Task<User?> CheckAndGetUser()
    {
        // Try to get login user first
        if (_user != null && _user.Id > 0)
        {
            var user = await _userService.GetUser(_user.Id);
            return user;
        }

        return null;
    }
    #endregion


    #region Method: GetList
    [HttpGet]
    public async Task<dynamic> GetList([FromQuery] int currentPage = 1, [FromQuery] int pageSize = 12, [FromQuery] int parCate = -1, [FromQuery] int cate = -1, [FromQuery] int periodType = -1, [FromQuery] string? keyword = null)
    {
        Debug.AppendLog("======================= ProductMainController.GetList =======================");

        var user = await CheckAndGetUser();
        // -1 stands for an anonymous caller and is passed as-is to the relation and stock
        // services.
        var storeId = -1L;
        if (user != null)
        {
            storeId = user.StoreId;
        }

        // 分类条件
        var categories = _productCategoryRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.Status == 1
         && (parCate == -1 || (r.Id == parCate || r.ParentId == parCate))
         && (cate == -1 || r.Id == cate)
        ).Select(r => r.Id);

        // The categories query is never materialised and is used inside Contains. parCate matches
        // that category and its direct children, cate narrows to one id, and -1 switches either
        // off; for example, parCate=3 keeps category 3 and those with ParentId 3. periodType -1
        // means any period, while any other value requires a positive charge for the matching
        // weekly or monthly period, so 0 or an unknown value returns no rows. The keyword is a
        // case-insensitive substring match on code, name, brief or content.
        var entities = _productRepo.ReadOnly().Where(r => r.DeleteDatetime == null && categories.Contains(r.CategoryId)
         && (periodType == -1 || (periodType > 0 && ((periodType == (long)Product.PeriodType.Weekly && r.WeeklyCharge > 0) || (periodType == (long)Product.PeriodType.Monthly && r.MonthlyCharge > 0))))
         && (keyword == null || (r.ProductCode.ToLower().Contains(keyword.ToLower()) || r.Name.ToLower().Contains(keyword.ToLower()) || r.Brief.ToLower().Contains(keyword.ToLower()) || r.Content.ToLower().Contains(keyword.ToLower())))
         && r.Status == 1
        )
        .OrderBy(r => r.Sort)
        .ThenBy(r => r.Id);

        // Counted before paging, so total is the full match count used for the page metadata.
        var total = entities.Count();

        // With currentPage=3 and pageSize=12, this skips 24 rows and takes rows 25 to 36.
        var ltDataPaging = await entities
         .Skip(pageSize * (currentPage - 1))
         .Take(pageSize)
         .ToListAsync();

        // 主商品IDs
        var productMainIds = ltDataPaging.Select(o => o.Id).ToList();

        // 关联商品
        var ltRelationAll = await _productService.GetProductRelationList(productMainIds, storeId);
        // Related product ids are merged and deduplicated so that stock and reservations for
        // related items arrive in the same single calls. With no relations, only the page's ids
        // are queried.
        if (ltRelationAll != null && ltRelationAll.Count > 0)
        {
            // 添加关联商品ID到主商品查询中
            productMainIds.AddRange(ltRelationAll.Select(o => o.ProductId).ToList());
            productMainIds = productMainIds.Distinct().ToList();
        }

        // 库存
        var ltStockAll = await _stockService.GetStocks(productMainIds, Core.Enums.Stock.Status.Available, storeId);

        // 已预订订单详情
        var ltReservedDetailAll = await _orderService.GetReservedOrderDetails(productMainIds, -1);

        // 返回
        var resultList = new List<ListItem>();
        // Each item receives the same batch-wide lists plus its own id and product type, and its
        // AvailableQty is read back into the DTO.
        foreach (var entity in ltDataPaging)
        {
            var dto = new ListItem();
            ConvertHelper.Reflection(dto, entity);
            // 商品可用数量：根据传入参数计算
            var item = new StockUtil.Item
            {
                MainProductId = entity.Id,
                ProductType = (long)entity.EN_ProductType,
                ltRelationAll = ltRelationAll,
                ltStockAll = ltStockAll,
                ltReservedDetailAll = ltReservedDetailAll
            };
            dto.AvailableQty = item.AvailableQty;

            resultList.Add(dto);
        }

        // Wraps the page with the unpaged total, current page and page size.
        return ConvertHelper.GetPageList(resultList, total, currentPage, pageSize);
    }


    [HttpGet]
    public async Task<Item?> GetOne(long id)
    {
        Debug.AppendLog("======================================= ProductMainController.GetOne ======================================================");

        // Try to get login user first
        var user = await CheckAndGetUser();
        if (user != null)
        {
            var storeId = user.StoreId;
            Debug.AppendLog($"storeId: {storeId}");
            // A product not found for this store ends the request with a not-found status.
            var productObj = await _productService.GetOne(id, storeId, true);
            if (productObj == null) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.IsNotFound);

            Item? dto = new Item();
            if (productObj != null)
            {
                ConvertHelper.Reflection(dto, productObj);
                // Pictures are stored as a JSON string array and deserialised into a list.
                if (productObj.Pictures != null) dto.Pictures = JsonHelper.Deserialize<List<string>>(productObj.Pictures);                

                // 关联商品
                var productMainIds = new List<long>() { productObj.Id };
                // Uses the single-id overload, where GetList passes the whole page's ids.
                var ltRelationAll = await _productService.GetProductRelationList(productObj.Id, storeId);
                if (ltRelationAll != null && ltRelationAll.Count > 0)
                {
                    // 添加关联商品ID到主商品查询中
                    productMainIds.AddRange(ltRelationAll.Select(o => o.ProductId).ToList());
                    productMainIds = productMainIds.Distinct().ToList();
                }

                // 库存
                var ltStockAll = await _stockService.GetStocks(productMainIds, Core.Enums.Stock.Status.Available, storeId);
                // Store-wide stock is fetched only here and feeds StoreStockQty.
                var ltStoreStockAll = await _stockService.GetStoreStocks(storeId);

                // 已预订订单详情
                var ltReservedDetailAll = await _orderService.GetReservedOrderDetails(productMainIds, -1);

                // 获取属性
                var wheelchairCateId = await _sysConfigService.GetCateId_Wheelchair();
                // Seat-width attributes are loaded unfiltered (second argument null).
                var ltSeatWidthAttrAll = await _productService.GetltAttributes(Core.Enums.ProductAttributes.Type.SeatWidth, null);

                // 商品可用数量：根据传入参数计算
                var item = new StockUtil.Item
                {
                    MainProductId = productObj.Id,
                    ProductType = (long)productObj.EN_ProductType,
                    ltRelationAll = ltRelationAll,
                    ltStockAll = ltStockAll,
                    ltStoreStockAll = ltStoreStockAll,
                    ltReservedDetailAll = ltReservedDetailAll,
                    CategoryId = productObj.CategoryId,
                    WheelchairCateId = wheelchairCateId,
                    ltSeatWidthAttrAll = ltSeatWidthAttrAll
                };
                dto.AvailableQty = item.AvailableQty;                
                dto.StoreStockQty = item.StoreStockQty;
                // Related products are split by relation type into gifts, supplies, additions and
                // bundles.
                dto.ltGifts = item.GetltRelationItems(Core.Enums.ProductRelation.RelationType.Gift);
                dto.ltSupplies = item.GetltRelationItems(Core.Enums.ProductRelation.RelationType.Supply);
                dto.ltAdditions = item.GetltRelationItems(Core.Enums.ProductRelation.RelationType.Addition);
                dto.ltBundles = item.GetltRelationItems(Core.Enums.ProductRelation.RelationType.Bundle);
                dto.ltSeatWidthAttrs = item.GetltSeatWidthAttrs();
                if (dto.ltSeatWidthAttrs != null && dto.ltSeatWidthAttrs.Count > 0)
                {
                    // When seat-width variants exist, AvailableQty becomes the smallest positive
                    // variant quantity, or 0 if none is positive; for example, variant quantities
                    // 3, 0 and 5 give 3.
                    dto.AvailableQty = dto.ltSeatWidthAttrs.Where(o => o.AvailableQty > 0).Select(o => o.AvailableQty).DefaultIfEmpty(0).Min();
                }

                // 是否电动床类型
                var cateIdElectricBed = await _sysConfigService.GetCateId_ElectricBed();
                // Set by comparing the product's category with the configured electric-bed
                // category id.
                dto.IsElectricBed = productObj.CategoryId == cateIdElectricBed;                
            }

            return dto;
        }

        // Anonymous callers get null rather than an error.
        return default;
    }
    #endregion
}
