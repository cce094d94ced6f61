/*
 * Serves the admin web API for a product catalogue and its individual stock units. It offers a
 * filtered, paged product list, stock counts per status, a paged stock list with seat-width names
 * and repair totals, label data with barcode and QR images, and product create, read, update and
 * soft delete. Reads use the repositories' ReadOnly queries, and every query skips rows whose
 * DeleteDatetime is set. The paged actions count the filtered query first, then fetch one page,
 * and hand both to GetPageList. The inherited _admin supplies the acting member's id for market
 * lookup and for the audit fields on writes.
 */
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.OemProductMain.Input;
using static ZendeVio.Admin.Models.OemProductMain.Output;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using static ZendeVio.Core.Enums.Stock;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;

using ZendeVio.Core.Middlewares;

using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using static ZendeVio.Core.Helpers.ConvertHelper;


namespace ZendeVio.Admin.WebApi;

/// <summary>
/// Every action in the controller requires the permission code given to the admin authorize filter.
/// </summary>
[AdminAuthorizeFilter(Code.代工_輔具管理)]
public class OemProductMainController : BaseApiController
{
    private readonly IAdminService _adminService;
    private readonly IRepository<OemProductMain> _productRepo;
    private readonly IRepository<OemProductCategory> _categoryRepo;
    private readonly IRepository<OemStock> _stockRepo;
    private readonly IRepository<OemStockRepairing> _stockRepairingRepo;
    private readonly ISysConfigService _sysConfigService;
    /// <summary>
    /// _stockService and _oemStockService come from separate constructor arguments of the same
    /// interface; Get uses the first and GetStockStatusList the second.
    /// </summary>
    private readonly IOemStockService _stockService;
    private readonly IOemService _oemService;
    private readonly IOemStockService _oemStockService;

    public OemProductMainController(IAdminService adminService,
        IRepository<OemProductMain> productRepo,
        IRepository<OemProductCategory> categoryRepo,
        IRepository<OemStock> stockRepo,
        IRepository<OemStockRepairing> stockRepairingRepo,
        ISysConfigService sysConfigService,
        IOemStockService stockService,
        IOemService oemService,
        IOemStockService oemStockService
        )
    {
        _adminService = adminService;
        _productRepo = productRepo;
        _categoryRepo = categoryRepo;
        _stockRepo = stockRepo;
        _stockRepairingRepo = stockRepairingRepo;
        _sysConfigService = sysConfigService;
        _stockService = stockService;
        _oemService = oemService;
        _oemStockService = oemStockService;
    }

    /// <summary>
    /// 獲取產品列表
    /// </summary>
    [HttpGet]
    public async Task<dynamic> GetList([FromQuery] int currentPage, [FromQuery] int pageSize, [FromQuery] long marketId
        , [FromQuery] long? parentId = null, [FromQuery] long? categoryId = null, [FromQuery] string? keyword = null
        , [FromQuery] long? freightTypeId = null, [FromQuery] int? status = null)
    {
        // A marketId of -1 means the market is taken from the calling member; if that lookup also
        // returns -1, the market filter below is skipped.
        if (marketId == -1)
        {
            marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
        }

        // qCate is not run here; as a query it becomes a subquery inside the product filter, and
        // it is only used when parentId is neither null nor -1.
        var qCate = _categoryRepo.ReadOnly().Where(r => r.ParentId == parentId)
            .Select(r => r.Id);

        // Each optional filter is skipped when its value is null or -1. The keyword is trimmed and
        // lowercased, then matched against the name, the product code or the model number; " AB "
        // matches "Cab-1".
        var queries = _productRepo.ReadOnly().Where(r => r.DeleteDatetime == null
           && (marketId == -1 || r.MarketId == marketId)
           && (status == null || status == -1 || (int)r.Status == status)
           && (parentId == null || parentId == -1 || qCate.Contains(r.CategoryId))
           && (categoryId == null || categoryId == -1 || r.CategoryId == categoryId)
           && (freightTypeId == null || freightTypeId == -1 || r.FreightTypeId == freightTypeId)
           && (keyword == null
           || r.Name.ToLower().Contains(keyword.ToLower().Trim())
           || r.ProductCode!.ToLower().Contains(keyword.ToLower().Trim())
           || r.ModelNo.ToLower().Contains(keyword.ToLower().Trim())
           ))
            .OrderBy(r => r.Sort).ThenBy(r => r.Id);

        Velvevio.Debug.AppendLog(queries.ToQueryString());

        // Count runs synchronously on the whole filtered query, so total is the number of matches
        // before paging.
        var total = queries.Count();

        // Pages are 1-based: currentPage 3 with pageSize 20 skips 40 rows and takes the next 20.
        var entities = await queries.Skip(pageSize * (currentPage - 1)).Take(pageSize).ToListAsync();

        var items = entities.Select((Func<OemProductMain, ListItem>)(dto => ConvertHelper.Reflection<OemProductMain, ListItem>(dto))).ToList();

        var model = items.GetPageList(total, currentPage, pageSize);

        return model;
    }

    /// <summary>
    /// 獲取資料庫存狀態列表
    /// </summary>
    [HttpGet]
    public async Task<dynamic> GetStockStatusList([FromQuery] long productId)
    {
        // Groups the product's live stock by status, which gives one count only for statuses that
        // actually occur.
        var qGroupStatusCnt = _stockRepo.ReadOnly()
            .Where(r => r.DeleteDatetime == null
            && r.ProductId == productId)
            .GroupBy(r => r.Status).Select(g => new { g.Key, cnt = g.Count() });

        var ltStatusCnt = await qGroupStatusCnt.ToListAsync();

        var lt = new List<StockStatusListItem>();
        // Looping over the service's status list means every listed status appears, with 0 if none
        // match; counts for statuses outside that list are not returned.
        foreach (var enStatus in _oemStockService.ltOemStockStatus())
        {
            short status = (short)enStatus;
            int cnt = 0;

            var obj = ltStatusCnt.FirstOrDefault(o => o.Key == (short)enStatus);

            if (obj != null)
            {
                cnt = obj.cnt;
            }

            lt.Add(new() { Status = status, Cnt = cnt });
        }

        return lt;
    }

    /// <summary>
    /// 根據查詢條件，獲取資料庫存
    /// </summary>
    [HttpPost]
    public async Task<dynamic> GetStockList([FromBody] StockQuery postBody)
    {
        // keyword stays empty when the posted value is null or only whitespace, and an empty
        // keyword turns off the property-number filter.
        var keyword = "";
        if (postBody.Keyword != null)
        {
            if (postBody.Keyword.Trim().Length > 0)
            {
                keyword = postBody.Keyword.Trim().ToLower();
            }
        }

        // A null or empty seat-width list or status list means no filter on that field. Rows sort
        // by property number, then by newest id.
        var queries = _stockRepo.ReadOnly()
            .Where(r => r.DeleteDatetime == null
            && r.ProductId == postBody.ProductId
            && (postBody.SeatWidthAttrs == null || postBody.SeatWidthAttrs.Count == 0 || postBody.SeatWidthAttrs.Contains((long)r.SeatWidthAttrId))
            && (postBody.Status == null || postBody.Status.Count == 0 || postBody.Status.Contains((int)r.Status))
            && (keyword == "" || (keyword.Length > 0 && r.PropertyNo.ToLower().Contains(keyword)))
            )
            .OrderBy(r => r.PropertyNo).ThenByDescending(r => r.Id);

        Velvevio.Debug.AppendLog(queries.ToQueryString());

        var total = queries.Count();

        var entities = await queries.Skip(postBody.PageSize * (postBody.CurrentPage - 1)).Take(postBody.PageSize).ToListAsync();

        // All product attributes are loaded once and matched in memory for each row on the page.
        var ltAttributesAll = await _oemService.GetProductAttributes();

        // One query loads the live repair records for just this page's stock ids, so repair counts
        // and costs need no query per row.
        var ltRepairing = await _stockRepairingRepo.ReadOnly().Where(r => r.DeleteDatetime == null && entities.Select(o => o.Id).Contains(r.StockId)).ToListAsync();


        var ltDtoItems = new List<StockListItem>();

        foreach (var entity in entities)
        {
            var dto = new StockListItem();

            ConvertHelper.Reflection(dto, entity);

            // Only positive seat-width ids are looked up; an id with no matching attribute leaves
            // the name unset.
            if (dto.SeatWidthAttrId > 0)
            {
                var first = ltAttributesAll.FirstOrDefault(o => o.Id == dto.SeatWidthAttrId);

                if (first != null)
                {
                    dto.SeatWidthAttrName = first.Name;
                }
            }

            var repairings = ltRepairing.Where(o => o.StockId == entity.Id);

            // A unit with no repair records gets a count of 0 and a cost of 0.
            dto.RepairingCount = repairings.Count(); //維修次數
            dto.RepairingCost = repairings.Sum(o => o.Cost); //維修總金額

            ltDtoItems.Add(dto);
        }

        var model = ltDtoItems.GetPageList(total, postBody.CurrentPage, postBody.PageSize);

        return model;
    }

    /// <summary>
    /// 根據列印清單，獲取標帖內容
    /// </summary>
    [HttpPost]
    public async Task<dynamic> GetStockPrintList([FromBody] List<StockListItem> list)
    {
        // The posted items are used as sent and not re-read from the database; product codes for
        // all of them are fetched in one call.
        var produtcts = await _oemService.GetProductList(list.Select(o => o.ProductId).ToList());

        var urlZendeVioAdmin = await _sysConfigService.GetUrlZendeVioAdmin();

        var lt = new List<StockListItem>();

        foreach (var entity in list)
        {
            // The configured base URL is joined as-is with the scan path and the property number,
            // so it needs its own trailing slash.
            entity.scanUrl = urlZendeVioAdmin + "oem/stock/_scan?stock=" + entity.PropertyNo;

            var first = produtcts.FirstOrDefault(o => o.Id == entity.ProductId);

            if (first != null)
            {
                entity.ProductCode = first.ProductCode;
            }

            // A barcode is made only when AblNo is non-empty, while a QR code of the scan URL is
            // made for every item.
            if ((entity.AblNo is not null) && (entity.AblNo.Length > 0))
            {
                entity.BarCode = (byte[])BarCodeHelper.GetBarCode(entity.AblNo);
            }

            entity.QrCode = (byte[])QRCodeHelper.GetQRCode(entity.scanUrl);

            lt.Add(entity);
        }

        return lt;
    }

    /// <summary>
    /// 获取产品详情
    /// </summary>
    /// <param name="id">产品Id</param>
    [HttpGet]
    public async Task<dynamic> Get([FromQuery] long id)
    {
        // A soft-deleted product is reported as NotFound, the same as a missing id.
        var entity = await _productRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
        if (entity == null)
        {
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
        }

        var model = ConvertHelper.Reflection<OemProductMain, Item>(entity);
        if (entity.Pictures != null)
        {
            // Pictures are stored as one JSON string and turned back into a list of strings for
            // the response.
            model.Pictures = entity.Pictures.Deserialize<List<string>>();
        }

        model.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
        model.ModifierName = await _adminService.GetMemberName(entity.ModifierId);

        // 獲取每個 產品 的 庫存尺寸規格
        var ltStocks = await _stockService.GetProductStocks(model.Id, enStatus: Status.可租用);


        // Seat-width options come from the product's stock with status 可租用 only.
        model.ltSeatWidthAttrs = await _oemService.GetltSeatWidthAttrs(model.Id, ltStocks);

        return model;
    }

    /// <summary>
    /// 创建产品
    /// </summary>
    [HttpPost]
    public async Task<dynamic> Create([FromBody] Create postBody)
    {
        var entity = new OemProductMain();
        ConvertHelper.Reflection(entity, postBody);
        // Pictures is overwritten after the reflection copy because the entity stores the list as
        // a JSON string.
        entity.Pictures = postBody.Pictures.ToJson();
        var product = await _productRepo.AddAsync(entity, _admin.Id);
        return product;
    }

    /// <summary>
    /// 更新产品
    /// </summary>
    [HttpPatch]
    public async Task<IActionResult> Update([FromBody] Update patchBody)
    {
        // This lookup does not use ReadOnly, so the loaded entity can be changed and passed to
        // UpdateAsync.
        var entity = await _productRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && r.DeleteDatetime == null);
        if (entity == null)
        {
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
        }
        ConvertHelper.Reflection(entity, patchBody);
        // The stored pictures are always replaced by the list in the request body.
        entity.Pictures = patchBody.Pictures.ToJson();
        await _productRepo.UpdateAsync(entity, _admin.Id);

        return Ok();
    }

    /// <summary>
    /// 删除产品
    /// </summary>
    /// <param name="id">产品Id</param>
    [HttpDelete]
    public async Task<IActionResult> Delete([FromQuery] long id)
    {
        var entity = await _productRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
        if (entity == null)
        {
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
        }
        // Deletion only marks the row, and the DeleteDatetime checks here then hide it; deleting
        // the same id again returns NotFound.
        await _productRepo.MarkDeleteAsync(entity, _admin.Id);

        return Ok();
    }
}
