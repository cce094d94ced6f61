/*
 * Serves the admin API for main products: paged listing, listing with available stock, single-item
 * detail, create, update, soft delete and grouping of related products. Each query this controller
 * runs on the ProductMain repository skips rows whose DeleteDatetime is set. The two list actions
 * share one paging scheme, and a null or -1 filter means no restriction. Detail and stock figures
 * come from the injected product, stock, order, admin and system-config services. Writes go
 * through the ProductMain repository, which is passed the current admin's Id from _admin.
 * AdminAuthorizeFilter gates each action with permission codes.
 */
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Helpers;
using static ZendeVio.Admin.Models.ProductMain.Input;
using static ZendeVio.Admin.Models.ProductMain.Output;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Output = ZendeVio.Admin.Models.ProductMain.Output;
using Stock = ZendeVio.Core.Entities.Stock;
using StockStatus = ZendeVio.Core.Enums.Stock.Status;
using ProductCategory = ZendeVio.Core.Entities.ProductCategory;

namespace ZendeVio.Admin.WebApi;

/// <summary>
/// 後台產品 - 產品製作
/// </summary>
public class ProductMainController : BaseApiController
{
    /// <summary>
    /// Services and repositories are injected once per controller and only read afterwards; none of
    /// the actions keeps state between requests.
    /// </summary>
    private readonly IAdminService _adminService;
    private readonly IRepository<ProductMain> _productMainRepo;
    private readonly IRepository<ProductCategory> _productCategoryRepo;
    private readonly IProductService _productService;
    private readonly IOrderService _orderService;
    private readonly IStockService _stockService;
    private readonly ISysConfigService _sysConfigService;
    public ProductMainController(
        IAdminService adminService,
        IRepository<ProductMain> productMainRepo,
        IRepository<ProductCategory> productCategoryRepo,
        IProductService productService,
        IOrderService orderService,
        IStockService stockService,
        ISysConfigService sysConfigService
    )
    {
        _adminService = adminService;
        _productMainRepo = productMainRepo;
        _productCategoryRepo = productCategoryRepo;
        _productService = productService;
        _orderService = orderService;
        _stockService = stockService;
        _sysConfigService = sysConfigService;
    }

    /// <summary>
    /// 取得資料清單
    /// </summary>
    [AdminAuthorizeFilter
    (
        Code.輔具_輔具管理,
        Code.輔具_輔具管理,
        Code.訂單_訂單管理
    )]
    [HttpGet]
    public async Task<object> GetList(
        [FromQuery] int currentPage,
        [FromQuery] int pageSize,
        [FromQuery] int? productType = null,
        [FromQuery] long? parentId = null,
        [FromQuery] long? categoryId = null,
        [FromQuery] string keyword = null,
        [FromQuery] long? freightTypeId = null,
        [FromQuery] int? status = null
    )
    {
        //取得該分類所有分類Id
        var qCate =
            from r in _productCategoryRepo.ReadOnly()
                where r.ParentId == parentId
                select r.Id;

        // A null or -1 filter is ignored, so status=-1 and productType=-1 list every status and
        // type. A parentId selects products whose category is a direct child of it, via qCate. The
        // keyword is trimmed and matched case-insensitively against name, product code, model
        // number and content. The query is only built here and runs later, at Count and
        // ToListAsync.
        var q =
            from r in _productMainRepo.ReadOnly() //軟刪除的，不列出來給前端
            where r.DeleteDatetime == null
                && (status == null || status == -1 || (int)r.Status == status)
                && (productType == null || productType == -1 || r.EN_ProductType == productType)
                && (parentId == null || parentId == -1 || qCate.Contains(r.CategoryId))
                && (categoryId == null || categoryId == -1 || r.CategoryId == categoryId)
                && (freightTypeId == null || freightTypeId == -1 || r.FreightTypeId == freightTypeId)
                && (
                    keyword == null
                    || r.Name.ToLower().Contains(keyword.ToLower().Trim())
                    || r.ProductCode.ToLower().Contains(keyword.ToLower().Trim())
                    || r.ModelNo.ToLower().Contains(keyword.ToLower().Trim())
                    || r.Content.ToLower().Contains(keyword.ToLower().Trim())
                )
            orderby r.Sort, r.EN_Recovery, r.Id
            select r;

        // Logs the SQL text generated for the filtered query.
        Velvevio.Debug.AppendLog(q.ToQueryString(), true);

        // The total is counted on the unpaged query so the page list can report it. Pages start at
        // 1: currentPage 3 with pageSize 20 skips 40 rows and returns rows 41 to 60.
        var rsCount = q.Count();
        var rs = await q.Skip(pageSize * (currentPage - 1)).Take(pageSize).ToListAsync();

        List<ListItem> ltItem = new List<ListItem>();

        foreach (var item in rs)
        {
            ListItem dto = new ListItem();
            
            // Copies matching properties from the entity onto the list DTO.
            ConvertHelper.Reflection(dto, item);

            ltItem.Add(dto);
        }
        return ConvertHelper.GetPageList(ltItem, rsCount, currentPage, pageSize);
    }

    /// <summary>
    /// 取得主產品庫存清單
    /// </summary>
    [AdminAuthorizeFilter
    (
        Code.輔具_輔具管理,
        Code.輔具_輔具管理
    )]
    [HttpGet]
    public async Task<object> GetListWithStock(
        [FromQuery] int currentPage,
        [FromQuery] int pageSize,
        [FromQuery] int? productType = null,
        [FromQuery] long? parentId = null,
        [FromQuery] long? categoryId = null,
        [FromQuery] string keyword = null
    )
    {
        //取得該分類所有分類Id
        var qCate =
            from r in _productCategoryRepo.ReadOnly()
                where r.ParentId == parentId
                select r.Id;

        // Uses the same filters as GetList, except that status and freight type are not filtered,
        // the keyword is not trimmed and model number is not searched. The order is by Sort, then
        // Id.
        var q =
            from r in _productMainRepo.ReadOnly() //軟刪除的，不列出來給前端
            where r.DeleteDatetime == null
                && (productType == null || productType == -1 || r.EN_ProductType == productType)
                && (parentId == null || parentId == -1 || qCate.Contains(r.CategoryId))
                && (categoryId == null || categoryId == -1 || r.CategoryId == categoryId)
                && (
                    keyword == null
                    || r.ProductCode.ToLower().Contains(keyword.ToLower())
                    || r.Name.ToLower().Contains(keyword.ToLower())
                    || r.Content.ToLower().Contains(keyword.ToLower())
                )
            orderby r.Sort, r.Id
            select r;

        var rsCount = q.Count();
        var rs = await q.Skip(pageSize * (currentPage - 1)).Take(pageSize).ToListAsync();

        // Only products on the current page are considered, so stock lookups stay bounded by
        // pageSize.
        var ltProductId = rs.Select(o => o.Id).ToList();

        // The related products' Ids are appended so that stock and reserved order details also
        // cover items linked to the page's products. A page of ids {5, 8} with one relation
        // pointing to 12 becomes {5, 8, 12}.
        var ltRelation = await _productService.GetProductRelationList(ltProductId, -1);
        if (ltRelation != null && ltRelation.Count > 0)
        {
            ltProductId.AddRange(ltRelation.Select(o => o.ProductId).ToList());
        }

        // Stock is fetched for all collected Ids; the null second argument is passed through as
        // is.
        var ltStock = await _stockService.GetProductStocks(ltProductId, null);

        // Reserved order details for the same Ids feed into the availability count below.
        var ltReservedDetail = await _orderService.GetReservedOrderDetails(ltProductId);

        List<ListItem> ltItem = new List<ListItem>();
        foreach (var item in rs)
        {
            ListItem dto = new ListItem();

            ConvertHelper.Reflection(dto, item);
            //取得產品可用庫存數量
            if (ltStock != null)
            {
                // Each item gets the whole relation, stock and reservation lists plus its own Id
                // and type, and StockUtil works out the quantity from them. Only stock in the 可租用
                // status is passed in. When ltStock is null, AvailableQty keeps its default.
                ProductHelper.StockUtil.Item stockUtil = new ProductHelper.StockUtil.Item()
                {
                    MainProductId = item.Id,
                    ProductType = item.EN_ProductType,
                    ltRelationAll = ltRelation,
                    ltStockAll = ltStock.Where(o => o.Status == (int)StockStatus.可租用).ToList(),
                    ltReservedDetailAll = ltReservedDetail
                };

                dto.AvailableQty = stockUtil.AvailableQty;
            }
            ltItem.Add(dto);
        }
        return ConvertHelper.GetPageList(ltItem, rsCount, currentPage, pageSize);
    }

    /// <summary>
    /// 根據Id取得資料
    /// </summary>
    [AdminAuthorizeFilter
    (
        Code.輔具_輔具管理,
        Code.輔具_輔具管理,
        Code.輔具_輔具管理,
        Code.輔具_輔具管理,
        Code.輔具_輔具管理,
        Code.輔具_輔具管理,
        Code.輔具_輔具管理
    )]
    [HttpGet]
    public async Task<object> Get(
        [FromQuery] long id
    )
    {
        // Missing and soft-deleted products both end in NotFound.
        var entity = await _productMainRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);

        //判斷出不出存在
        if (entity == null) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

        // The detail DTO starts as a property copy of the entity, and the fields below are then
        // filled in separately.
        Output.Item dto = ConvertHelper.Reflection<ProductMain, Output.Item>(entity);

        if(entity.Pictures != null)
        {
            // Pictures is stored as a JSON array of strings. It stays unset on the DTO when the
            // column is null.
            var Pictures = JsonHelper.Deserialize<List<string>>(entity.Pictures);
            dto.Pictures = Pictures;
        }

        // Creator and modifier names are looked up by member Id, one call each.
        dto.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
        dto.ModifierName = await _adminService.GetMemberName(entity.ModifierId);

        // Stock in the 可租用 status, including stock of related products, is loaded first because
        // GetltSeatWidthAttrs builds the seat-width attributes from that list.
        List<Stock> ltStockAll = await _stockService.GetProductStocksWithRelations(dto.Id, StockStatus.可租用);
        dto.ltSeatWidthAttrs = await _productService.GetltSeatWidthAttrs(dto.Id, ltStockAll);

        // The product counts as an electric bed only when its category equals the category Id held
        // in system config.
        var electricBedCateId = await _sysConfigService.GetCateId_ElectricBed();
        dto.IsElectricBed = entity.CategoryId == electricBedCateId;

        return dto;
    }

    /// <summary>
    /// 新增-資料
    /// </summary>
    [AdminAuthorizeFilter
    (
        Code.輔具_輔具管理
    )]
    [HttpPost]
    public async Task<object> Create(
        [FromBody] Create postBody
    )
    {
        var entity = new ProductMain();

        // ProductCode and Name are trimmed before the copy so the stored values carry no
        // surrounding spaces. Both must be non-null, since Trim is called on them.
        postBody.ProductCode = postBody.ProductCode.Trim();
        postBody.Name = postBody.Name.Trim();
        
        ConvertHelper.Reflection(entity, postBody);
        
        // Pictures is assigned after the reflection copy so the entity holds the JSON text of the
        // list.
        var jsonPictures = JsonHelper.ToJson(postBody.Pictures);
        entity.Pictures = jsonPictures;

        // The repository's result is returned directly as the response, with the admin's Id passed
        // in.
        return await _productMainRepo.AddAsync(entity, _admin.Id);
    }

    /// <summary>
    /// 編輯-資料
    /// </summary>
    [AdminAuthorizeFilter
    (
        Code.輔具_輔具管理
    )]
    [HttpPatch]
    public async Task<IActionResult> Update(
        [FromBody] Update patchBody
    )
    {
        // Loads through the repository itself rather than ReadOnly(), and the loaded entity is
        // what UpdateAsync saves. Soft-deleted products cannot be edited and give NotFound.
        var entity = await _productMainRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && r.DeleteDatetime == null);
        if (entity == null) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

        patchBody.ProductCode = patchBody.ProductCode.Trim();
        patchBody.Name = patchBody.Name.Trim();
        
        // Properties from the patch body overwrite the entity's. Code and name are trimmed first,
        // as in Create.
        ConvertHelper.Reflection(entity, patchBody);
        
        var jsonPictures = JsonHelper.ToJson(patchBody.Pictures);
        entity.Pictures = jsonPictures;

        // The current admin's Id is passed along with the update.
        await _productMainRepo.UpdateAsync(entity, _admin.Id);

        return Ok();
    }

    /// <summary>
    /// 刪除-資料
    /// </summary>
    [AdminAuthorizeFilter
    (
        Code.輔具_輔具管理
    )]
    [HttpDelete]
    public async Task<IActionResult> Delete(
        [FromQuery] long id
    )
    {
        // Only products not yet soft-deleted are found, so a second delete of the same Id gives
        // NotFound.
        var entity = await _productMainRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
        if (entity == null) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

        // The row is marked through the repository with the admin's Id rather than removed by a
        // delete query here.
        await _productMainRepo.MarkDeleteAsync(entity, _admin.Id);
        
        return Ok();
    }

    /// <summary>
    /// 取得主產品關聯產品
    /// </summary>
    [AdminAuthorizeFilter
    (
        Code.輔具_輔具管理,
        Code.輔具_輔具管理
    )]
    [HttpGet]
    public async Task<Output.Item> GetRelations(
        [FromQuery] long id,
        [FromQuery] long ownerStoreId
    )
    {
        // The product is checked and loaded by the product service instead of the repository query
        // used elsewhere.
        var entity = await _productService.CheckAndGetProductMain(id);

        var dto = new Output.Item();

        // When no product is returned, the response is an empty Item rather than an error.
        if (entity != null)
        {
            // Relations are fetched for the given owner store.
            List<ZendeVio.Core.Models.ProductRelation.ListItem> ltRelation = await _productService.GetProductRelationList(entity.Id, ownerStoreId);

            if (ltRelation != null && ltRelation.Count > 0)
            {
                // Relation type codes: 100 means gifts, 200 supplies, 300 add-ons and 150 bundles.
                // Each group is ordered by Sort, then by ProductId for a stable order when Sort
                // values tie.
                dto.ltGifts = ltRelation
                    .Where(o => o.EN_RelationType == 100)
                    .OrderBy(o => o.Sort) //排序
                    .ThenBy(o => o.ProductId) //排序
                    .ToList();

                // Bundles are matched through the enum value, while the other groups use numeric
                // literals. A relation whose type fits no group is left out of the response.
                dto.ltBundles = ltRelation
                    .Where(o => o.EN_RelationType == (int)ZendeVio.Core.Enums.ProductRelation.RelationType.組合品)
                    .OrderBy(o => o.Sort) //排序
                    .ThenBy(o => o.ProductId) //排序
                    .ToList();

                dto.ltSupplies = ltRelation
                    .Where(o => o.EN_RelationType == 200)
                    .OrderBy(o => o.Sort) //排序
                    .ThenBy(o => o.ProductId) //排序
                    .ToList();

                dto.ltAdditions = ltRelation
                    .Where(o => o.EN_RelationType == 300)
                    .OrderBy(o => o.Sort) //排序
                    .ThenBy(o => o.ProductId) //排序
                    .ToList();
            }
        }

        // Groups with no matching relations remain at the DTO's defaults.
        return dto;
    }
}
