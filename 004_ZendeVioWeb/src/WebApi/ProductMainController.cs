/*
 * Serves the product catalogue with stock figures for the caller's store. Both endpoints resolve a
 * store id from the logged-in user, which is -1 unless the user's type is 通路. They then load
 * relations, rentable stock and reserved order details in bulk for the product and its related
 * products, and StockUtil.Item derives the quantities from those lists. GetList filters and pages
 * products. GetOne returns one product with its relation lists, store stock, seat-width options
 * and an electric-bed flag.
 */
using System.Collections.Generic;
using System.Text.Json;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using static ZendeVio.Web.Models.ProductMain.Output;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Helpers.ProductHelper;
using static ZendeVio.Core.Enums.ProductRelation;
using static ZendeVio.Core.Enums.ProductAttributes;
using static ZendeVio.Core.Models.ProductAttributes;
using ProductCategory = ZendeVio.Core.Entities.ProductCategory;

namespace ZendeVio.Web.WebApi
{
    public class ProductMainController : BaseApiController
    {
        private readonly IRepository<ProductMain> _productRepo;
        private readonly IRepository<ProductCategory> _productCategoryRepo;
        private readonly IProductService _productService;
        private readonly IOrderService _orderService;
        private readonly IStockService _stockService;
        private readonly IUserService _userService;
        private readonly ISysConfigService _sysConfigService;

        /// <summary>
        /// Assign via DI using constructor
        /// </summary>
        public ProductMainController(
             IRepository<ProductMain> productRepo,
             IRepository<ProductCategory> productCategoryRepo,
             IProductService productService,
             IOrderService orderService,
             IStockService stockService,
             IUserService userService,
             ISysConfigService sysConfigService
             )
        {
            _productRepo = productRepo;
            _productCategoryRepo = productCategoryRepo;
            _productService = productService;
            _orderService = orderService;
            _stockService = stockService;
            _userService = userService;
            _sysConfigService = sysConfigService;
        }

        /// <summary>
        /// check and get user
        /// </summary>
        private async Task<ZendeVio.Core.Models.User?> CheckAndGetUser()
        {
            // Returns null for anonymous callers or for a user id that is not positive; the
            // endpoints treat that as not logged in.
            if(_user != null && _user.Id > 0)
            {
                return await _userService.GetUser(_user.Id);
            }
            return null;
        }

        /// <summary>
        /// Get product list
        /// </summary>
        [HttpGet]
        public async Task<object> GetList([FromQuery] int currentPage = 1, [FromQuery] int pageSize = 12, [FromQuery] int parCate = -1, [FromQuery] int cate = -1, [FromQuery] int periodType = -1, [FromQuery] string keyword = null)
        {
            Velvevio.Debug.AppendLog("======================= ProductMainController.GetList =======================");

            //For sales customers, get available products in your store; for other users and logged-out users, get available products from the main store
            var user = await CheckAndGetUser();
            // -1 is passed on as the store id to the relation and stock services for every caller
            // other than a 通路 user.
            long storeId = -1;
            if(user != null && user.enType == ZendeVio.Core.Enums.User.Type.通路)
            {
                storeId = user.StoreId;
            }

            // get matched cate ids
            var categories = _productCategoryRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && r.Status == 1 &&
                (parCate == -1 || (r.Id == parCate || r.ParentId == parCate)) &&
                (cate == -1 || r.Id == cate))
                .Select(r => r.Id);

            // get matched product
            var entities = _productRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null &&
                categories.Contains(r.CategoryId) &&
                (periodType == -1 ||
                    (periodType > 0 && (periodType == (int)ZendeVio.Core.Enums.OrderDetail.PeriodType.週租 && r.WeeklyCharge > 0 || periodType == (int)ZendeVio.Core.Enums.OrderDetail.PeriodType.月租 && r.MonthlyCharge > 0))
            ) &&
                (keyword == null || (r.ProductCode.ToLower().Contains(keyword.ToLower()) || r.Name.ToLower().Contains(keyword.ToLower()) ||
                    r.Brief.ToLower().Contains(keyword.ToLower()) || r.Content.ToLower().Contains(keyword.ToLower()))) && r.Status == 1)
                .OrderBy(r => r.Sort).ThenBy(r => r.Id);
            // The total is counted before paging so the page result can report it. Page 3 with
            // pageSize 12 skips 24 rows and takes 12.
            int total = entities.Count();
            var products = await entities.Skip(pageSize * (currentPage - 1)).Take(pageSize).ToListAsync();

            // get all relations
            var productMainIds = products.Select(o => o.Id).ToList();
            // Related product ids are merged in and de-duplicated, so stock and reservations for
            // related items come back in the same two calls.
            var ltRelationAll = await _productService.GetProductRelationList(productMainIds, storeId);
            if (ltRelationAll != null && ltRelationAll.Count > 0)
            {
                productMainIds.AddRange(ltRelationAll.Select(o => o.ProductId).ToList());
                productMainIds = productMainIds.Distinct().ToList();
            }

            // get all stocks
            var ltStockAll = await _stockService.GetStocks(productMainIds, ZendeVio.Core.Enums.Stock.Status.可租用, storeId);

            // get all reserved order details
            var ltReservedDetailAll = await _orderService.GetReservedOrderDetails(productMainIds);

            // calculate available qty
            var dto = new List<ZendeVio.Web.Models.ProductMain.Output.ListItem>();
            foreach (var product in products)
            {
                var item = new ZendeVio.Web.Models.ProductMain.Output.ListItem();
                ConvertHelper.Reflection(item, product);

                // Every product on the page gets the same bulk lists, along with its own id and
                // type, and StockUtil derives AvailableQty from them.
                var stockUtil = new StockUtil.Item
                {
                    MainProductId = product.Id,
                    ProductType = (long)product.EN_ProductType,
                    ltRelationAll = ltRelationAll,
                    ltStockAll = ltStockAll,
                    ltReservedDetailAll = ltReservedDetailAll
                };
                item.AvailableQty = stockUtil.AvailableQty;
                dto.Add(item);
            }

            // GetPageList wraps the page together with the total, currentPage and pageSize.
            return ConvertHelper.GetPageList(dto, total, currentPage, pageSize);
        }

        /// <summary>
        /// Get product by id
        /// </summary>
        [HttpGet]
        public async Task<Item> GetOne(long id)
        {
            Velvevio.Debug.AppendLog("======================================= ProductMainController.GetOne ======================================================");
            //For sales customers, get available products in your store; for other users and logged-out users, get available products from the main store
            var user = await CheckAndGetUser();
            // Anonymous callers get a null response, and no product lookup is made for them.
            if(user != null)
            {
                var storeId = user.enType == ZendeVio.Core.Enums.User.Type.通路 ? user.StoreId : -1;
                Velvevio.Debug.AppendLog("storeId: " + storeId.ToString());

                // A null result from the product service for this id and store id is reported as
                // NotFound.
                var productObj = await _productService.GetOne(id, storeId);
                if (productObj == null)
                {
                    throw new CustomException<ApiStatus>(ZendeVio.Core.Enums.ApiStatus.ApiStatusEnum.NotFound);
                }

                // return response
                var dto = new Item();
                if(productObj!=null)
                {
                    ConvertHelper.Reflection(dto, productObj);

                    // decode json for pictures
                    if (productObj.Pictures != null)
                    {
                        // Pictures is stored as a JSON array of strings and returned as a list; a
                        // null column leaves the list untouched.
                        dto.Pictures = JsonHelper.Deserialize<List<String>>(productObj.Pictures);
                    }

                    // get all relations
                    var productMainIds = new List<long> { productObj.Id };
                    // As in GetList, related product ids are added and de-duplicated before the
                    // stock and reservation lookups.
                    var ltRelationAll = await _productService.GetProductRelationList(productObj.Id, storeId);
                    if (ltRelationAll != null && ltRelationAll.Count > 0)
                    {
                        productMainIds.AddRange(ltRelationAll.Select(o => o.ProductId).ToList());
                        productMainIds = productMainIds.Distinct().ToList();
                    }

                    // get all stocks
                    var ltStockAll = await _stockService.GetStocks(productMainIds, ZendeVio.Core.Enums.Stock.Status.可租用, storeId);
                    // Store stock is requested for the whole store rather than per product and is
                    // handed to StockUtil along with the other lists.
                    var ltStoreStockAll = await _stockService.GetStoreStocks(storeId);
                    
                    // get all reserved order details
                    var ltReservedDetailAll = await _orderService.GetReservedOrderDetails(productMainIds);

                    // get some cate info in cache in advance
                    var wheelchairCateId = await _sysConfigService.GetCateId_Wheelchair();
                    var ltSeatWidthAttrAll = await _productService.GetltAttributes(ZendeVio.Core.Enums.ProductAttributes.Type.座寬);

                    // calculate available qty and the list of relational products
                    var stockUtil = new StockUtil.Item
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
                    // AvailableQty set here can still be replaced by the seat-width options just
                    // below.
                    dto.AvailableQty = stockUtil.AvailableQty; 
                    dto.StoreStockQty = stockUtil.StoreStockQty; 
                    // Each relation list comes from the same StockUtil, with one call per relation
                    // type.
                    dto.ltGifts = stockUtil.GetltRelationItems(ZendeVio.Core.Enums.ProductRelation.RelationType.贈品);
                    dto.ltSupplies = stockUtil.GetltRelationItems(ZendeVio.Core.Enums.ProductRelation.RelationType.耗材);
                    dto.ltAdditions = stockUtil.GetltRelationItems(ZendeVio.Core.Enums.ProductRelation.RelationType.加購);
                    dto.ltBundles = stockUtil.GetltRelationItems(ZendeVio.Core.Enums.ProductRelation.RelationType.組合品);
                    dto.ltSeatWidthAttrs = stockUtil.GetltSeatWidthAttrs();
                    // When any seat-width option has stock, the product's available quantity
                    // becomes the smallest positive option quantity; options with 0, 3 and 5 give
                    // 3. With no option in stock, the StockUtil value stays.
                    if(dto.ltSeatWidthAttrs != null && dto.ltSeatWidthAttrs.Count > 0 && dto.ltSeatWidthAttrs.Where(o=>o.AvailableQty > 0).Count() > 0 )
                    {
                        dto.AvailableQty = dto.ltSeatWidthAttrs.Where(o => o.AvailableQty > 0).Min(o => o.AvailableQty);
                    }

                    // check is electric bed
                    var electricBedCateId = await _sysConfigService.GetCateId_ElectricBed();
                    // The product counts as an electric bed only when its own category equals the
                    // configured electric-bed category id.
                    dto.IsElectricBed = (productObj.CategoryId == electricBedCateId);
                }

                return dto;
            }
            return null;
        }
    }
}
