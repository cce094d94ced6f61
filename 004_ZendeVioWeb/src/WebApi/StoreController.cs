/*
 * Serves the rental-area Web API: most endpoints pass query or body values straight to the store
 * service and return its result. GetStockListForShip builds the store user's shipment list in
 * memory instead. It loads the store's stock, the order details and products behind it, and each
 * stock's order-detail links. It then groups the stock per product. Single products carry the
 * stock rented with them, and set products carry their component stock. The upload directory is
 * resolved once at construction and is only used when building QR codes.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Interfaces;
using static ZendeVio.Core.Models.Market.Output;
using static ZendeVio.Core.Models.Stock;
using static ZendeVio.Core.Models.Stock.Input;
using static ZendeVio.Core.Models.Store.Input;
using static ZendeVio.Core.Models.Store.Output;
using ZendeVio.Web.Filters;
using static ZendeVio.Web.Models.Store.Output;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Security.Claims;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;
using OrderDetail = ZendeVio.Core.Entities.OrderDetail;
using OrderDetailStock = ZendeVio.Core.Entities.OrderDetailStock;
using User = ZendeVio.Core.Entities.User;

namespace ZendeVio.Web.WebApi
{
    /// <summary>
    /// 租賃專區
    /// </summary>
    public class StoreController : BaseApiController
    {
        private readonly IStoreService _storeService;
        private readonly IRepository<ProductMain> _productMainRepo;
        private readonly IRepository<OrderDetail> _orderDetailRepo;
        private readonly IRepository<OrderDetailStock> _orderDetailStockRepo;
        private readonly IStockService _stockService;
        private readonly IProductService _productService;
        private readonly IUserService _userService;
        private readonly ISysConfigService _sysConfigService;
        /// <summary>
        /// Absolute path built from the "UploadDirectory" setting; it is passed to the store
        /// service only by GetByQRCode.
        /// </summary>
        private readonly string _uploadDirectory;
        public StoreController(IStoreService storeService, 
                                IRepository<ProductMain> productMainRepo,
                                IRepository<OrderDetail> orderDetailRepo,
                                IRepository<OrderDetailStock> orderDetailStockRepo,
                                IStockService stockService,
                                IProductService productService,
                                IUserService userService,
                                ISysConfigService sysConfigService,
                                IConfiguration config
                                )
        {
            _storeService = storeService;
            _productMainRepo = productMainRepo;
            _orderDetailRepo = orderDetailRepo;
            _orderDetailStockRepo = orderDetailStockRepo;
            _stockService = stockService;
            _productService = productService;
            _userService = userService;
            _sysConfigService = sysConfigService;
            // Path.GetFullPath resolves a relative setting against the process working directory
            // and throws on a null value, so a missing setting makes the controller fail to
            // construct.
            _uploadDirectory = Path.GetFullPath(config.GetValue<string>("UploadDirectory"));
        }
        /// <summary>
        /// Returns a freshly loaded record for the inherited _user, or null when there is no _user
        /// or its Id is zero or negative, so callers only need one null check.
        /// </summary>
        private async Task<User> CheckAndGetUser()
        {
            if (_user != null)
            {
                if (!(_user.Id <= 0))
                {
                    return await _userService.GetOne(_user.Id);
                }
            }
            return null;
        }


        /// <summary>
        /// 取得管轄單位可租賃商品列表
        /// </summary>
        /// <param name="marketId"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<object> GetMarketStoreList([FromQuery] long marketId)
        {
            // The read endpoints here add no checks of their own; validation and empty-result
            // handling are left to the store service.
            return await _storeService.GetMarketStoreList(marketId);
        }
        /// <summary>
        /// 取得管轄單位列表
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<object> GetMarketList()
        {
            // The flag passed to the service is fixed to true for every caller of this endpoint.
            return await _storeService.GetMarketList(true);
        }
        /// <summary>
        /// 取得管轄單位
        /// </summary>
        /// <param name="marketId"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<object> GetMarket([FromQuery] long marketId)
        {
            return await _storeService.GetMarket(marketId);
        }
        /// <summary>
        /// 取得店家
        /// </summary>
        /// <param name="storeId"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<object> GetStore([FromQuery] long storeId)
        {
            return await _storeService.GetStore(storeId);
        }

        /// <summary>
        /// 取得庫存列表
        /// </summary>
        /// <param name="postBody"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<object> GetDisplayStockList([FromBody] GetStockList postBody)
        {
            // The four stock endpoints take the same GetStockList body and differ only in which
            // service method they call.
            return await _storeService.GetDisplayStockList(postBody);
        }
        /// <summary>
        /// 取得庫存列表(包含出租中)
        /// </summary>
        /// <param name="postBody"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<object> GetRentingStockList([FromBody] GetStockList postBody)
        {
            return await _storeService.GetRentingStockList(postBody);
        }
        /// <summary>
        /// 取得庫存編號群組(取得總筆數用)
        /// </summary>
        /// <param name="postBody"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<object> GetDisplayStockGroups([FromBody] GetStockList postBody)
        {
            return await _storeService.GetDisplayStockGroups(postBody);
        }
        /// <summary>
        /// 取得庫存編號群組(包含出租中)(取得總筆數用)
        /// </summary>
        /// <param name="postBody"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<object> GetRentingStockGroups([FromBody] GetStockList postBody)
        {
            return await _storeService.GetRentingStockGroups(postBody);
        }

        #region 出貨

        /// <summary>
        /// 取得庫存商品列表,供產生出貨單
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<object> GetStockListForShip()
        {
            Velvevio.Debug.AppendLog("===== GetStockListForShip =====");

            //取得出貨的款項
            User user = await CheckAndGetUser();
            // Only users of Type 200 get a list; anyone else, including anonymous callers,
            // receives a null result rather than an error.
            if (user == null || user.Type != 200)
            {
                return null;
            }
            var ltStoreStockAll = await _stockService.GetStoreStocks(user.StoreId);
            if (ltStoreStockAll != null)
            {
                // Only stock already tied to an order is considered; duplicate order ids are
                // dropped before they are used in the detail query.
                var ltOrderMainIdAll = ltStoreStockAll.Where(o => o.OrderMainId != null).Select(o => o.OrderMainId).Distinct().ToList();
                // Non-deleted order details of those orders, loaded once and reused in memory by
                // every later filter.
                var ltOrderDetailsAll = await _orderDetailRepo.ReadOnly()
                    .Where(r => r.DeleteDatetime == null && ltOrderMainIdAll.Contains(r.OrderId))
                    .ToListAsync();
                // Products referenced by those order details; the set is limited to products that
                // were actually ordered.
                var prodMainList = await _productMainRepo.ReadOnly()
                    .Where(r => r.DeleteDatetime == null && ltOrderDetailsAll.Select(o => o.ProductId).Contains(r.Id))
                    .ToListAsync();


                // Links between those order details and individual stock items, used only to find
                // each stock's set number.
                var ltOrderDetailStock = await _orderDetailStockRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && ltOrderDetailsAll.Select(d => d.Id).Contains(r.OrderDetailId))
                .ToListAsync();

                // Maps each stock to the SetNo of its newest link. For example, a stock with links
                // of Id 3 (SetNo 1) and Id 9 (SetNo 2) maps to 2. A stock with no link has no
                // entry.
                var setNoByStockId = ltOrderDetailStock.GroupBy(r => r.StockId).ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Id).First().SetNo);

                //組merge属性0660-003-042(2)
                //有商品的場合，同時租用組合商品中的配件，用"()"標識
                var dcAttachedByMainStockId = await _stockService.GetStoreStockAttachedMap(ltStoreStockAll);
                // Set-type relations for the ordered products; each relation gives a main product,
                // a component product and its BundleQty.
                var relations = await _productService.GetProductRelations(prodMainList.Select(o=>o.Id).ToList(), ZendeVio.Core.Enums.ProductRelation.RelationType.組合品);

                //庫存商品列表,將組合商品及單一商品合併。
                List<StockItem> ltStockItem = new List<StockItem>();
                // Produces at most one StockItem per ordered product; set components appear under
                // their set, and may also appear as entries of their own.
                foreach (ProductMain prodObj in prodMainList)
                {
                    Velvevio.Debug.AppendLog(prodObj.Name);

                    List<ListItem> ltStock = new List<ListItem>();
                    List<StockItem> ltSetStocks = new List<StockItem>();
                    //商品類型(100:單一商品，200:組合商品)
                    if (prodObj.EN_ProductType == (byte)Core.Enums.Product.ProductType.單品)
                    {
                        //單一商品
                        ltStock = ltStoreStockAll.Where(o => o.ProductId == prodObj.Id
                                && o.OrderDetailId.HasValue
                                && ltOrderDetailsAll.Where(d => d.ProductId == prodObj.Id).Select(d => d.Id).Contains(o.OrderDetailId.Value))
                            .Select(o =>
                            {
                                // A stock with no entry in the attached map gets an empty
                                // dictionary, so AttachedByProductId is never null.
                                var attachedByProductId = dcAttachedByMainStockId.TryGetValue(o.Id, out var m) ? m : new Dictionary<long, int>();
                                long mainOdId = o.OrderDetailId.Value;
                                // A null mainSetNo disables the set-number check below, so every
                                // child stock of the order detail counts as attached.
                                int? mainSetNo = setNoByStockId.TryGetValue(o.Id, out var setNo) ? setNo : null;
                                // AttachedStockIds lists other stock in the same order whose order
                                // detail is a child of this stock's detail and, if this stock has
                                // a set number, shares it. Example: main stock 10 has detail 100
                                // and set 1. Stock 11, with detail 101 under parent 100 and set 1,
                                // is included. Stock 12, under the same parent but with set 2, is
                                // excluded.
                                return new ListItem()
                                {
                                    Id = o.Id,
                                    ProductId = o.ProductId,
                                    PropertyNo = o.PropertyNo,
                                    SeatWidthAttrId = o.SeatWidthAttrId,
                                    OrderMainId = o.OrderMainId,
                                    OrderDetailId = o.OrderDetailId,
                                    AttachedByProductId = attachedByProductId,
                                    AttachedStockIds =
                                        ltStoreStockAll
                                        .Where(sub => sub.OrderMainId == o.OrderMainId
                                                      && sub.Id != o.Id //排除自己
                                                      && sub.OrderDetailId.HasValue
                                                      && ltOrderDetailsAll.Any(d => d.Id == sub.OrderDetailId.Value && d.ParentOrderDetailId == mainOdId)
                                                      && (!mainSetNo.HasValue
                                                          || (setNoByStockId.TryGetValue(sub.Id, out var subSetNo) && subSetNo == mainSetNo))
                                        ).Select(sub => sub.Id)
                                        .ToList()
                                };
                            }).ToList();
                    }
                    else
                    {
                        //組合商品
                        var ltOrderDetails = ltOrderDetailsAll.Where(r => r.ParentProductId > 0).ToList();

                        // When no relations were loaded, a set product gets no component entries
                        // and is dropped by the check below.
                        var relationsByProd = relations?.Where(p => p.MainProductId == prodObj.Id).ToList();
                        if (relationsByProd != null)
                        {
                            foreach (var obj in relationsByProd)
                            {
                                // Component stock is matched against any order detail of that
                                // product that has a parent product, not only details under this
                                // particular set.
                                var ltStockOfSetSub = ltStoreStockAll.Where(o => o.ProductId == obj.ProductId
                                    && o.OrderDetailId.HasValue
                                    && ltOrderDetails.Where(d => d.ProductId == obj.ProductId).Select(d => d.Id).Contains(o.OrderDetailId.Value))
                                    .Select(o => new ListItem()
                                {
                                    Id = o.Id,
                                    ProductId = o.ProductId,
                                    PropertyNo = o.PropertyNo,
                                    SeatWidthAttrId = o.SeatWidthAttrId,
                                    OrderMainId = o.OrderMainId
                                }).ToList();

                                // A component whose product was not itself ordered is absent from
                                // prodMainList and is skipped.
                                var prodObjSub = prodMainList.FirstOrDefault(p => p.Id == obj.ProductId);
                                if (prodObjSub != null)
                                {
                                    // Qty is the bundle quantity from the relation, not a count of
                                    // the stock found; a component with no matching stock is still
                                    // added with an empty list.
                                    ltSetStocks.Add(new StockItem()
                                    {
                                        ProductId = prodObjSub.Id,
                                        EN_ProductType = prodObjSub.EN_ProductType,
                                        ProductName = prodObjSub.Name,
                                        Qty = obj.BundleQty,
                                        ltStocks = ltStockOfSetSub
                                    });
                                }
                            }
                        }
                    }
                    // Single products with no stock are omitted. A set product is kept whenever at
                    // least one of its components was added, even if that component's stock list
                    // is empty.
                    if (ltStock.Count > 0 || ltSetStocks.Count > 0)
                    {
                        // Single-product stock is ordered by PropertyNo; component lists keep
                        // their stock-query order.
                        ltStockItem.Add(new StockItem()
                        {
                            ProductId = prodObj.Id,
                            EN_ProductType = prodObj.EN_ProductType,
                            ProductName = prodObj.Name,
                            ltStocks = ltStock.OrderBy(o => o.PropertyNo).ToList(),
                            ltSetStocks = ltSetStocks
                        });
                   }
                }

                // This may be an empty list when the store has stock but none of it matches a
                // loaded product.
                return ltStockItem;
            }
            // Reached only when the stock service returns null for the store.
            return null;
        }
        #endregion

        /// <summary>
        /// 取得QR CODE,供出貨驗證
        /// 0840-004-19 (1080674、(其他)QR CODE組法)
        /// </summary>
        /// <param name="id"></param>
        /// <param name="size"></param>
        /// <param name="drawQuietZones"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<object> GetByQRCode([FromQuery] long id, [FromQuery] int size, [FromQuery] bool drawQuietZones)
        {
            // The resolved upload directory is passed along with the caller's size and quiet-zone
            // choice; this controller does not validate id or size.
            return await _storeService.GetByQRCode(id, _uploadDirectory, size, drawQuietZones);
        }

    }
}
