/*
 * Serves a GET list of on-shelf products that have a live ranking row, each with that row's sort
 * value and an available quantity. GetList loads the ranking rows and filters products by them. It
 * then fetches related product ids, stock in the 可租用 status for the caller's store, and reserved
 * order details in bulk. Each list item's quantity is computed by ProductHelper.StockUtil from
 * those shared lists.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using static ZendeVio.Core.Models.ProductRelation;
using static ZendeVio.Web.Models.ProductMain.Output;
using ListItem = ZendeVio.Web.Models.ProductMain.Output.ListItem;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeVio.Web.WebApi
{
    /// <summary>
    /// 商城商品 順序
    /// </summary>
    public class ProductRankingController : BaseApiController
    {
        IRepository<ProductMain> _productMainRepo;
        IRepository<ProductRanking> _productRankingRepo;
        IProductService _productService;
        IOrderService _orderService;
        IStockService _stockService;
        IUserService _userService;
        ISysConfigService _sysConfigService;

        public ProductRankingController(IRepository<ProductMain> productMainRepo,
            IRepository<ProductRanking> productRankingRepo,
            IProductService productService
            , IOrderService orderService
            , IStockService stockService
            , IUserService userService
            , ISysConfigService sysConfigService
            )
        {
            _productMainRepo = productMainRepo;
            _productRankingRepo = productRankingRepo;

            _productService = productService;
            _orderService = orderService;
            _stockService = stockService;
            _userService = userService;
            _sysConfigService = sysConfigService;
        }

        #region private
        /// <summary>
        /// Reloads the caller through the user service only when _user is set with a positive Id.
        /// Otherwise it returns null, which GetList treats as main-store access.
        /// </summary>
        async Task<User> CheckAndGetUser()
        {
            if (_user != null && !(_user.Id <= 0))
            {
                var user = await _userService.GetOne(_user.Id);
                return user;
            }
            return null;
        }
        #endregion  

        #region GET
        /// <summary>
        /// 取得所有商城商品 順序 列表
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<object> GetList()
        {
            #region 權限判斷
            var user = await CheckAndGetUser();
            // -1 selects the main store. Only store staff (通路) get their own store.
            long currentStoreId = -1;
            if (user != null && user.Type == (short)Core.Enums.User.Type.通路)
            {
                currentStoreId = user.StoreId;
            }
            #endregion     
            // Ranking rows are loaded into memory first, so the product query can test membership
            // against their MainId values and each item can take its Sort from them later.
            var ltRankingAll = _productRankingRepo.ReadOnly().Where(r => r.DeleteDatetime == null).ToList();

            // The query sorts products by their own Sort, then newest Id first. The final ranking
            // sort replaces this order, but it still settles ties.
            var ltEntity = await _productMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null
                 && ltRankingAll.Select(r => r.MainId).Contains(r.Id)
                 && r.Status == (int)Core.Enums.Product.Status.上架
                ).OrderBy(r => r.Sort).ThenByDescending(r => r.Id).ToListAsync();

            //撈取出庫存儲存格
            var ltMainId = ltEntity.Select(o => o.Id).ToList();
            var ltProductRelation = await _productService.GetProductRelationList(ltMainId, currentStoreId);
            if (ltProductRelation != null && ltProductRelation.Count > 0)
            {
                // Related product ids are appended so that stock and reserved details also cover
                // related products, not only the main ones.
                ltMainId.AddRange(ltProductRelation.Select(o => o.ProductId).ToList());
            }
            var ltStock = await _stockService.GetStocks(ltMainId, Core.Enums.Stock.Status.可租用, currentStoreId);

            //撈取出預留的訂單明細
            var ltReservedDetail = await _orderService.GetReservedOrderDetails(ltMainId);

            var cateIdWheelchair = await _sysConfigService.GetCateId_Wheelchair();

            var output = new List<ListItem>();
            foreach (var entity in ltEntity)
            {
                var app = new ListItem();
                ConvertHelper.Reflection(app, entity);

                // A match always exists because the product query kept only ids found in
                // ltRankingAll. If several rows share a MainId, the first row's Sort wins.
                var wtRank = ltRankingAll.FirstOrDefault(r => r.MainId == entity.Id);
                app.Sort = wtRank.Sort;
                //調整可銷售數量
                var su = new ProductHelper.StockUtil.Item()
                {
                    MainProductId = entity.Id,
                    ProductType = (long)entity.EN_ProductType,
                    ltRelationAll = ltProductRelation,
                    ltStockAll = ltStock,
                    ltReservedDetailAll = ltReservedDetail
                };
                // AvailableQty is derived from the product's id and type matched against the
                // shared relation, stock and reserved lists.
                app.AvailableQty = su.AvailableQty;

                output.Add(app);
            }
            // OrderBy is stable, so products with equal ranking Sort keep the query order.
            return output.OrderBy(o => o.Sort);
        }
        #endregion
    }
}
