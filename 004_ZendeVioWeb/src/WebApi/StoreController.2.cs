/*
 * Serves store and market data over HTTP, mostly by handing query or body values straight to the
 * store service. The larger path is the ship-stock listing. It resolves the caller to a user,
 * loads that user's store stock, and collects the orders tied to that stock and the order details
 * and products behind them. It then groups the stock under each product, nesting the child
 * products of bundles. QR-code requests also get the upload directory that the constructor
 * resolves once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Models.Market.Output;
using ZendeVio.Core.Models.Stock;
using ZendeVio.Core.Models.Store.Input;
using ZendeVio.Core.Models.Store.Output;
using ZendeVio.Web.Models.Store.Output;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace ZendeVio.Web.WebApi
{
    public class StoreController : BaseApiController
    {

        /// <summary>
        /// Handles every delegating endpoint and the QR-code lookup; the ship listing does not use
        /// it.
        /// </summary>
        private readonly IStoreService _storeService;
        /// <summary>
        /// Read-only queries load the products named by the order details in the ship listing.
        /// </summary>
        private readonly IRepository<ProductMain> _productMainRepo;
        /// <summary>
        /// Read-only queries load the non-deleted details of the orders behind the store's stock.
        /// </summary>
        private readonly IRepository<OrderDetail> _orderDetailRepo;
        private readonly IStockService _stockService;
        private readonly IProductService _productService;
        private readonly IUserService _userService;
        private readonly ISysConfigService _sysConfigService;
        /// <summary>
        /// Absolute form of the configured upload directory; it is passed to the QR-code lookup.
        /// </summary>
        private readonly String _uploadDirectory;
        public StoreController(
            IStoreService storeService
            , IRepository<ProductMain> productMainRepo
            , IRepository<OrderDetail> orderDetailRepo
            , IStockService stockService
            , IProductService productService
            , IUserService userService
            , ISysConfigService sysConfigService
            , IConfiguration config
        )
        {

            _storeService = storeService;
            _productMainRepo = productMainRepo;
            _orderDetailRepo = orderDetailRepo;
            _stockService = stockService;
            _productService = productService;
            _userService = userService;
            _sysConfigService = sysConfigService;
            // Path.GetFullPath throws when the "UploadDirectory" setting is missing (null) or
            // empty, so the controller cannot be built without it.
            _uploadDirectory = Path.GetFullPath(config.GetValue<String>("UploadDirectory"));

        }
        /// <summary>
        /// Returns null unless the inherited _user is set and has a positive Id; otherwise it
        /// reloads that user fresh from the user service.
        /// </summary>
        private async Task<User> CheckAndGetUser()
        {
            if (_user != null && !(_user.Id <= 0))
            {
                return await _userService.GetOne(_user.Id);
            }
            return null;
        }
        [HttpGet]
        public async Task<Object> GetMarketStoreList([FromQuery] long marketId)
        {
            return await _storeService.GetMarketStoreList(marketId);
        }
        [HttpGet]
        public async Task<Object> GetMarketList()
        {
            // The flag value true is passed as is; its effect lies inside the store service.
            return await _storeService.GetMarketList(true);
        }
        [HttpGet]
        public async Task<Object> GetMarket([FromQuery] long marketId)
        {
            return await _storeService.GetMarket(marketId);
        }

        [HttpGet]
        public async Task<Object> GetStore([FromQuery] long storeId)
        {
            return await _storeService.GetStore(storeId);
        }


        [HttpPost]
        public async Task<Object> GetDisplayStockList([FromBody] GetStockList postBody)
        {
            return await _storeService.GetDisplayStockList(postBody);
        }
        [HttpPost]
        public async Task<Object> GetRentingStockList([FromBody] GetStockList postBody)
        {
            return await _storeService.GetRentingStockList(postBody);
        }

        /// <summary>
        /// 回傳可配貨的商品
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<Object> GetStockListForShip()
        {
            Velvevio.Debug.AppendLog("===== GetStockListForShip =====", true, null);

            User _oUser = await this.CheckAndGetUser();
            if (_oUser != null && _oUser.Type == 200)
            {
                // Stock is scoped to the calling user's own StoreId.
                var ltStock = await _stockService.GetStoreStocks(_oUser.StoreId);

                if (ltStock != null)
                {
                    /**
                    * 先抓取所有有被租出的商品
                    * 因為畫面上左邊是配件, 右邊還組合
                    * 左邊的配件都不應該有租出的
                    * 右邊的可以有租出的, 但應該是出現在【其他組合】
                    * **/
                    List<Int64?> ltOrderMainIdAll = ltStock.Where(o => o.OrderMainId != null).Select(o => o.OrderMainId).Distinct().ToList();

                    // Only details of orders that the stock points at are loaded. If no stock is
                    // rented, ltOrderMainIdAll is empty and so are all the lists below.
                    List<OrderDetail> ltOrderDetailsAll = await _orderDetailRepo.ReadOnly().Where(r =>
                        r.DeleteDatetime == null
                        && ltOrderMainIdAll.Contains(r.OrderId)
                    ).ToListAsync();

                    //取出所有商品--> 之後才能辨認【商品組合的單品編號】
                    List<ProductMain> ltProductMain = await _productMainRepo.ReadOnly().Where(r =>
                        r.DeleteDatetime == null
                        && ltOrderDetailsAll.Select(o => o.ProductId).Contains(r.Id)
                    ).ToListAsync();

                    // Relations are looked up only for products that occur in those order details.
                    // So a bundle whose parent never appears in a detail produces nothing.
                    List<ProductRelation> ltProductRelations = await _productService.GetProductRelations(
                        ltProductMain.Select(o => o.Id).ToList(),
                        ZendeVio.Core.Enums.ProductRelation.RelationType.BundleSingleSingle
                    );
                    // Holds one result entry per product that has matching stock.
                    List<StockItem> ltOneProductTemp = new List<StockItem>();

                    foreach (ProductMain prodObj in ltProductMain)
                    {
                        Velvevio.Debug.AppendLog(prodObj.Name, true, null);

                        // ListItem keeps only the stock Id, ProductId, PropertyNo and seat-width
                        // attribute, so the response carries no other stock fields.
                        List<ListItem> ltSingleStock = new List<ListItem>();//來放在商品組合上的配件清單
                        List<StockItem> ltSetStock = new List<StockItem>();//來放在商品組合上的商品組合清單

                        // For type 100, a stock row matches when its OrderDetailId belongs to a
                        // detail of this same product. The detail may be a bundle child, so such a
                        // product can appear both on its own and inside a bundle's set.
                        if (prodObj.EN_ProductType == 100)//數量單品
                        {
                            ltSingleStock = ltStock.Where(o =>
                                o.ProductId == prodObj.Id
                                && o.OrderDetailId.HasValue
                                && ltOrderDetailsAll.Where(d => d.ProductId == prodObj.Id).Select(d => d.Id).Contains(o.OrderDetailId.Value)
                            ).Select(o =>
                                new ListItem()
                                {
                                    Id = o.Id,
                                    ProductId = o.ProductId
                                    ,
                                    PropertyNo = o.PropertyNo
                                    ,
                                    SeatWidthAttrId = o.SeatWidthAttrId
                                }
                            ).ToList();
                        }
                        else
                        {
                            /**
                            * 先過濾出所有 ParentProductId > 0 的訂單明細
                            * 再次確認這些商品Id有在先前出租過的清單 ltOrderDetailsAll內的話
                            * 
                            * */

                            List<OrderDetail> ltOrderDetails = ltOrderDetailsAll.Where(r =>
                                r.ParentProductId > 0
                            ).ToList();

                            // When the relation lookup returns null, bundle products gain no set
                            // entries and are dropped by the count check below.
                            if (ltProductRelations != null)
                            {
                                foreach (ProductRelation obj in ltProductRelations.Where(p => p.MainProductId == prodObj.Id))
                                {
                                    // A child stock row matches only through a detail that has a
                                    // ParentProductId and names the child product. For example,
                                    // detail 30 for product 7 with parent 5 makes stock row
                                    // {ProductId 7, OrderDetailId 30} appear under bundle 5.
                                    List<ListItem> ltSingleStocks = ltStock.Where(o =>
                                        o.ProductId == obj.ProductId
                                        && o.OrderDetailId.HasValue
                                        && ltOrderDetails.Where(d => d.ProductId == obj.ProductId).Select(d => d.Id).Contains(o.OrderDetailId.Value)
                                    ).Select(o =>
                                        new ListItem()
                                        {
                                            Id = o.Id,
                                            ProductId = o.ProductId
                                            ,
                                            PropertyNo = o.PropertyNo
                                            ,
                                            SeatWidthAttrId = o.SeatWidthAttrId
                                        }
                                    ).ToList();


                                    // The child is included only if it was itself loaded from the
                                    // order details; otherwise the relation is skipped even when
                                    // stock matched.
                                    ProductMain prodObj2 = ltProductMain.FirstOrDefault(p => p.Id == obj.ProductId);
                                    if (prodObj2 != null)
                                    {
                                        // Qty is the relation's BundleQty, not the count of
                                        // matched stock rows. The child's list is kept even when
                                        // it is empty.
                                        ltSetStock.Add(new StockItem()
                                        {
                                            ProductId = prodObj2.Id,
                                            EN_ProductType = prodObj2.EN_ProductType,
                                            ProductName = prodObj2.Name,
                                            Qty = obj.BundleQty,
                                            ltStocks = ltSingleStocks
                                        });
                                    }


                                }
                            }


                        }


                        // A product is reported only when it has matched single stock or at least
                        // one set entry.
                        if (ltSingleStock.Count > 0 || ltSetStock.Count > 0)
                        {
                            //** 注意: 這邊也開放租出去的商品可以回傳 因為要能做錯誤處理
                            ltOneProductTemp.Add(new StockItem()
                            {
                                ProductId = prodObj.Id,
                                EN_ProductType = prodObj.EN_ProductType,
                                ProductName = prodObj.Name,
                                ltStocks = ltSingleStock.OrderBy(o => o.PropertyNo).ToList(),
                                ltSetStocks = ltSetStock,
                            });
                        }
                    }
                    return ltOneProductTemp;
                }
            }
            return null;
        }

        /// <summary>
        /// The id, size and quiet-zone flag go to the store service unchanged, together with the
        /// resolved upload directory.
        /// </summary>
        [HttpGet]
        public async Task<Object> GetByQRCode(
            [FromQuery] Int64 id,
            [FromQuery] int size,
            [FromQuery] bool drawQuietZones)
        {
            return await _storeService.GetByQRCode(id, _uploadDirectory, size, drawQuietZones);
        }
    }
}
