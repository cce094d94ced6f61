/*
 * Serves admin HTTP endpoints for OEM products and their stock units. Products can be listed with
 * paging and filters, read in detail, created, updated and marked deleted. Stock units can be
 * counted per status, listed with paging, attribute names and repair totals, and turned into print
 * data with scan URLs, bar codes and QR codes. Reads use ReadOnly() queries on the injected
 * repositories, while writes pass the acting admin's id from _admin to the repository. Product,
 * stock and repair queries skip rows with a non-null DeleteDatetime, and ConvertHelper does the
 * entity-to-DTO copying and the page wrapping.
 */
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Models.OemProductMain.Input;
using ZendeVio.Admin.Models.OemProductMain.Output;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Enums.ProductAttributes;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace ZendeVio.Admin.WebApi
{
    /// <summary>
    /// Every action in this controller goes through the admin authorization filter with this
    /// permission code.
    /// </summary>
    [AdminAuthorizeFilter(ZendeVio.Core.Enums.Auth.Code.Oem产品管理)]
    public class OemProductMainController : BaseApiController
    {
        private readonly ZendeVio.Admin.Interfaces.IAdminService _adminService;
        private readonly IRepository<OemProductMain> _productRepo;
        private readonly IRepository<OemProductCategory> _categoryRepo;
        private readonly IRepository<OemStock> _stockRepo;
        private readonly IRepository<OemStockRepairing> _stockRepairingRepo;
        private readonly ISysConfigService _sysConfigService;
        /// <summary>
        /// Get uses this field to load a product's stock units, and GetStockStatusList uses
        /// _oemStockService for its status list.
        /// </summary>
        private readonly IOemStockService _stockService;
        private readonly IOemService _oemService;
        private readonly IOemStockService _oemStockService;

        public OemProductMainController(ZendeVio.Admin.Interfaces.IAdminService adminService, IRepository<OemProductMain> productRepo, IRepository<OemProductCategory> categoryRepo, IRepository<OemStock> stockRepo, IRepository<OemStockRepairing> stockRepairingRepo, ISysConfigService sysConfigService, IOemStockService stockService, IOemService oemService, IOemStockService oemStockService)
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

        [HttpGet]
        public async Task<object> GetList([FromQuery] int currentPage, [FromQuery] int pageSize, [FromQuery] long marketId, [FromQuery] long? parentId = null, [FromQuery] long? categoryId = null, [FromQuery] string keyword = null, [FromQuery] long? freightTypeId = null, [FromQuery] int? status = null)
        {
            // A marketId of -1 is replaced by the market resolved for the current admin. If that
            // call also gives -1, the query below drops the market condition.
            if(marketId == -1) marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            // This is a deferred query of category ids under parentId. It runs only as a subquery
            // inside the main query, and it matters only when parentId is set and is not -1.
            var qCate = _categoryRepo.ReadOnly().Where(r => r.ParentId == parentId).Select(r => r.Id);
            // Null or -1 turns off each optional filter. The keyword is trimmed and lowered and
            // matched against Name, ProductCode and ModelNo, so an all-space keyword trims to
            // empty.
            var query = _productRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null
                    && (marketId == -1 || r.MarketId == marketId)
                    && (status == null || status == -1 || (int?)r.Status == status)
                    && (parentId == null || parentId == -1 || qCate.Contains(r.CategoryId))
                    && (categoryId == null || categoryId == -1 || r.CategoryId == categoryId)
                    && (freightTypeId == null || freightTypeId == -1 || r.FreightTypeId == freightTypeId)
                    && (keyword == null || (r.Name.ToLower().Contains(keyword.ToLower().Trim()) || r.ProductCode.ToLower().Contains(keyword.ToLower().Trim()) || r.ModelNo.ToLower().Contains(keyword.ToLower().Trim())))
                ).OrderBy(r => r.Sort).ThenBy(r => r.Id);
            // Writes the SQL text that EF Core generates for the query to the debug log.
            Velvevio.Debug.AppendLog(query.ToQueryString());
            // The total is counted over the whole filtered set before paging, so it reports all
            // matches rather than the page size.
            var total = query.Count();
            // Pages are 1-based: currentPage 3 with pageSize 20 skips 40 rows and returns rows 41
            // to 60.
            var entities = await query.Skip(pageSize * (currentPage - 1)).Take(pageSize).ToListAsync();
            var list = entities.Select(dto => ConvertHelper.Reflection<OemProductMain, ListItem>(dto)).ToList();
            return ConvertHelper.GetPageList(list, total, currentPage, pageSize);
        }

        [HttpGet]
        public async Task<object> Get([FromQuery] long id)
        {
            // A missing id and a soft-deleted id both raise the same parameter-error status.
            var entity = await _productRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (entity == null) throw new CustomException<ApiStatus>(ApiStatus.参数错误);
            var dto = ConvertHelper.Reflection<OemProductMain, ZendeVio.Admin.Models.OemProductMain.Output.Item>(entity);
            // Pictures is stored on the entity as a JSON array string and is expanded into a list
            // for the DTO.
            if (entity.Pictures != null) dto.Pictures = JsonHelper.Deserialize<List<string>>(entity.Pictures);
            dto.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
            dto.ModifierName = await _adminService.GetMemberName(entity.ModifierId);
            // The stock units are loaded with one status filter and passed to GetltSeatWidthAttrs,
            // so the returned seat-width attributes depend on that filtered set.
            var stocks = await _stockService.GetProductStocks(dto.Id, Core.Enums.Stock.Status.在库中);
            dto.ltSeatWidthAttrs = await _oemService.GetltSeatWidthAttrs(dto.Id, stocks);
            return dto;
        }

        [HttpPost]
        public async Task<object> Create([FromBody] Models.OemProductMain.Input.Create postBody)
        {
            var entity = new OemProductMain();
            // Copies matching properties from the body first. Pictures is then overwritten with
            // its JSON form, because the entity holds it as a string.
            ConvertHelper.Reflection(entity, postBody);
            entity.Pictures = JsonHelper.ToJson(postBody.Pictures);
            // The admin id goes to the repository with the new entity, and the caller receives
            // whatever AddAsync returns.
            var result = await _productRepo.AddAsync(entity, _admin.Id);
            return result;
        }

        [HttpPatch]
        public async Task<IActionResult> Update([FromBody] Models.OemProductMain.Input.Update patchBody)
        {
            // Unlike the reads, this lookup goes through the repository directly, and the loaded
            // entity is then changed and saved.
            var entity = await _productRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && r.DeleteDatetime == null) ?? throw new CustomException<ApiStatus>(ApiStatus.参数错误);
            ConvertHelper.Reflection(entity, patchBody);
            // Pictures is always serialized again from the patch body, so the stored value follows
            // the request and not the old entity.
            entity.Pictures = JsonHelper.ToJson(patchBody.Pictures);
            await _productRepo.UpdateAsync(entity, _admin.Id);
            return Ok();
        }

        [HttpDelete]
        public async Task<IActionResult> Delete([FromQuery] long id)
        {
            var entity = await _productRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null) ?? throw new CustomException<ApiStatus>(ApiStatus.参数错误);
            // Deletion goes through MarkDeleteAsync with the admin id. The lookups in this
            // controller treat a row with a set DeleteDatetime as gone.
            await _productRepo.MarkDeleteAsync(entity, _admin.Id);
            return Ok();
        }

        [HttpGet]
        public async Task<object> GetStockStatusList([FromQuery] long productId)
        {
            // Counts the product's stock units per status in a single grouped query.
            var g = await _stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.ProductId == productId).GroupBy(r => r.Status).Select(g => new { g.Key, cnt = g.Count() }).ToListAsync();
            List<Models.OemProductMain.Output.StockStatusListItem> result = new List<Models.OemProductMain.Output.StockStatusListItem>();
            // Walks the full status list so that statuses with no units still appear. For example,
            // if every unit has one status, each other status is added with Cnt 0.
            foreach (var enStatus in _oemStockService.ltOemStockStatus())
            {
                var cnt = 0;
                var dto = g.FirstOrDefault(o => o.Key == (short)enStatus);
                if (dto != null) cnt = dto.cnt;
                result.Add(new Models.OemProductMain.Output.StockStatusListItem() { Status = (short)enStatus, Cnt = cnt });
            }
            return result;
        }

        [HttpPost]
        public async Task<object> GetStockList([FromBody] Models.OemProductMain.Input.StockQuery postBody)
        {
            // A null or all-space keyword stays empty, and the keyword filter below then passes
            // every row.
            string keyword = "";
            if (postBody.Keyword != null && postBody.Keyword.Trim().Length > 0)
            {
                keyword = postBody.Keyword.Trim().ToLower();
            }
            // A null or empty SeatWidthAttrs or Status list turns that filter off; otherwise the
            // unit must match one of the listed values. Ties on PropertyNo are ordered with the
            // highest Id first.
            var query = _stockRepo.ReadOnly()
                .Where(r => 
                    r.DeleteDatetime == null 
                    && r.ProductId == postBody.ProductId
                    && (postBody.SeatWidthAttrs == null || postBody.SeatWidthAttrs.Count == 0 || postBody.SeatWidthAttrs.Contains((long)r.SeatWidthAttrId))
                    && (postBody.Status == null || postBody.Status.Count == 0 || postBody.Status.Contains((int)r.Status))
                    && (keyword == "" || (keyword.Length > 0 && r.PropertyNo.ToLower().Contains(keyword)))
                ).OrderBy(r => r.PropertyNo).ThenByDescending(r=>r.Id);
            Velvevio.Debug.AppendLog(query.ToQueryString());
            int total = query.Count();

            // Paging is 1-based, the same as GetList, and uses the page values from the body.
            var entities = await query.Skip(postBody.PageSize * (postBody.CurrentPage - 1)).Take(postBody.PageSize).ToListAsync();
            // All product attributes are loaded once and searched in memory for each row, instead
            // of one lookup per unit.
            var ltAttributesAll = await _oemService.GetProductAttributes();
            var ltStockIds = entities.Select(o => o.Id);
            // Repair records are fetched in one query, only for the units on this page.
            var repairings = await _stockRepairingRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltStockIds.Contains(r.StockId)).ToListAsync();
            List<Models.OemProductMain.Output.StockListItem> list = new List<Models.OemProductMain.Output.StockListItem>();
            foreach (var entity in entities)
            {
                var dto = new StockListItem();
                ConvertHelper.Reflection(dto, entity);
                // A SeatWidthAttrId of 0 or less skips the name lookup. An id with no matching
                // attribute leaves SeatWidthAttrName unset.
                if (dto.SeatWidthAttrId > 0)
                {
                    var attr = ltAttributesAll.FirstOrDefault(o => o.Id == dto.SeatWidthAttrId);
                    if(attr != null) dto.SeatWidthAttrName = attr.Name;
                }
                var ltRepair = repairings.Where(o => o.StockId == entity.Id);
                dto.RepairingCount = ltRepair.Count();
                // Count and cost are per unit, so a unit with no repair records gets a count of 0
                // and a cost of 0.
                dto.RepairingCost = ltRepair.Sum(o=>o.Cost);
                list.Add(dto);
            }
            return ConvertHelper.GetPageList(list, total, postBody.CurrentPage, postBody.PageSize);
        }

        [HttpPost]
        public async Task<object> GetStockPrintList([FromBody] List<StockListItem> list)
        {
            // Products for all incoming rows are fetched at once. The rows sent by the client are
            // filled in place and returned.
            var produtcts = await _oemService.GetProductList(list.Select(o=>o.ProductId).ToList());
            var urlZendeVioAdmin = await _sysConfigService.GetUrlZendeVioAdmin();
            List<Models.OemProductMain.Output.StockListItem> result = new List<StockListItem>();
            foreach (var entity in list)
            {
                // The path is appended directly to the configured admin base URL, so that value
                // needs a trailing slash for the two parts to join.
                entity.scanUrl = $"{urlZendeVioAdmin}oem/stock/_scan?stock={entity.PropertyNo}";
                var product = produtcts.FirstOrDefault(o => o.Id == entity.ProductId);
                if (product != null) entity.ProductCode = product.ProductCode;
                // A bar code is built only when AblNo is non-empty, while a QR code is built for
                // every row from scanUrl.
                if (entity.AblNo != null && entity.AblNo.Length > 0) entity.BarCode = BarCodeHelper.GetBarCode(entity.AblNo, false, 0f, 265, 35);
                entity.QrCode = QRCodeHelper.GetQRCode(entity.scanUrl, 10, true);
                result.Add(entity);
            }
            return result;
        }
    }
}
