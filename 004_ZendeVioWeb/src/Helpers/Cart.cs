/*
 * Builds the display list for a shopping cart from data the caller loads into the list properties,
 * so those must be set before ltCartItems is called. Only top-level cart rows are returned. Each
 * one has its prices and costs overridden by customized values, its stock computed by
 * ProductHelper.StockUtil.Item, and its related gifts, supplies, add-ons and bundles attached.
 * SettingCartRelationItems then marks which related products already sit in the cart as child
 * rows. The returned CartItem objects are the same instances held in ltCartItemAll, changed in
 * place.
 */
using System.Collections.Generic;
using System.Linq;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.OrderDetail;
using static ZendeVio.Core.Enums.ProductRelation;
using ZendeVio.Core.Helpers;
using static ZendeVio.Core.Models.ProductRelation;
using static ZendeVio.Web.Models.Cart.Output;
using Microsoft.AspNetCore.Mvc;
using OrderDetail = ZendeVio.Core.Entities.OrderDetail;
using Stock = ZendeVio.Core.Entities.Stock;

namespace ZendeVio.Web.Helpers;

public class Cart
{
    /// <summary>
    /// Holds both top-level rows (ParentCartId == -1) and child rows whose ParentCartId is the
    /// CartId of their top-level row.
    /// </summary>
    public List<CartItem> ltCartItemAll { get; set; }
    public List<ListItem> ltRelationAll { get; set; }
    public List<Core.Models.Customize.ProductPrice> ltCustomizeProductPrices { get; set; }
    public List<Stock> ltStockAll { get; set; }
    public List<Stock> ltStoreStockAll { get; set; }
    public List<OrderDetail> ltReservedDetailAll { get; set; }
    public long WheelchairCateId { get; set; }
    public long ElectricBedCateId { get; set; }
    public List<Core.Models.ProductAttributes.ListItem> ltSeatWidthAttrAll { get; set; }

    public List<CartItem> ltCartItems()
    {
        var resultObj = new List<CartItem>();
        // A null or empty ltCartItemAll yields an empty list, not null.
        if (ltCartItemAll != null && ltCartItemAll.Count > 0)
        {
            // Rows are sorted by StartDate, then EndDate, then ProductName. For example, two rows
            // starting on the same day come out with the earlier EndDate first.
            var ltCartItemTop = ltCartItemAll.Where(o => o.ParentCartId == -1).OrderBy(o => o.StartDate).ThenBy(o => o.EndDate).ThenBy(o => o.ProductName).ToList();
            foreach (var cartObj in ltCartItemTop)
            {
                //自訂銷售價、月租月賃價格
                if (ltCustomizeProductPrices != null && ltCustomizeProductPrices.Count > 0)
                {
                    // Only the first price entry for a product is used. Each field below is
                    // replaced only when the customized value is above zero, so a zero or negative
                    // entry keeps the cart's own price or cost.
                    var productPrice = ltCustomizeProductPrices.FirstOrDefault(o => o.ProductId == cartObj.ProductId);
                    if (productPrice != null)
                    {
                        if (productPrice.SalePrice > 0)
                        {
                            cartObj.SalePrice = productPrice.SalePrice;
                        }
                        if (productPrice.MonthlyCharge > 0)
                        {
                            cartObj.MonthlyCharge = productPrice.MonthlyCharge;
                        }
                        if (productPrice.WeeklyCharge > 0)
                        {
                            cartObj.WeeklyCharge = productPrice.WeeklyCharge;
                        }
                        
                        //自訂銷售成本
                        if (productPrice.SalePriceCost > 0)
                        {
                            cartObj.SalePriceCost = productPrice.SalePriceCost;
                        }
                        if (productPrice.MonthlyCost > 0)
                        {
                            cartObj.MonthlyCost = productPrice.MonthlyCost;
                        }
                        if (productPrice.WeeklyCost > 0)
                        {
                            cartObj.WeeklyCost = productPrice.WeeklyCost;
                        }
                    }
                }

                //計算商品庫存(含相關贈品、耗材、配備...庫存)
                var stockUtilObj = new ProductHelper.StockUtil.Item()
                {
                    MainProductId = cartObj.ProductId,
                    ProductType = (long)cartObj.EN_ProductType,
                    SeatWidthAttrId = cartObj.SeatWidthAttrId,
                    ltRelationAll = ltRelationAll,
                    ltStockAll = ltStockAll,
                    ltStoreStockAll = ltStoreStockAll,
                    ltReservedDetailAll = ltReservedDetailAll,
                    CategoryId = cartObj.CategoryId,
                    WheelchairCateId = WheelchairCateId,
                    ltSeatWidthAttrAll = ltSeatWidthAttrAll
                };
                // These quantities come from a StockUtil given the full relation list, so they
                // cover related gifts, supplies and accessories as well as the main product.
                cartObj.AvailableQty = stockUtilObj.AvailableQty;
                cartObj.StoreStockQty = stockUtilObj.StoreStockQty;
                // For suite products, a second StockUtil with ltRelationAll set to null counts the
                // main product alone into the Pure fields. Other product types leave the Pure
                // fields unchanged.
                if (cartObj.EN_ProductType == (long)Core.Enums.Product.ProductType.組合)
                {
                    //計算商品庫存(主商品 => 組合商品)
                    var suiteStockUtilObj = new ProductHelper.StockUtil.Item()
                    {
                        MainProductId = cartObj.ProductId,
                        ProductType = (long)cartObj.EN_ProductType,
                        SeatWidthAttrId = cartObj.SeatWidthAttrId,
                        ltRelationAll = null,
                        ltStockAll = ltStockAll,
                        ltStoreStockAll = ltStoreStockAll,
                        ltReservedDetailAll = ltReservedDetailAll,
                        CategoryId = cartObj.CategoryId,
                        WheelchairCateId = WheelchairCateId,
                        ltSeatWidthAttrAll = ltSeatWidthAttrAll
                    };
                    cartObj.PureAvailableQty = suiteStockUtilObj.AvailableQty;
                    cartObj.PureStoreStockQty = suiteStockUtilObj.StoreStockQty;
                }

                //加入商品清單
                cartObj.ltGifts = stockUtilObj.GetltRelationItems(RelationType.贈品);
                cartObj.ltSupplies = stockUtilObj.GetltRelationItems(RelationType.耗材);
                cartObj.ltAdditions = stockUtilObj.GetltRelationItems(RelationType.加購);
                cartObj.ltBundles = stockUtilObj.GetltRelationItems(RelationType.組合品);

                //設定購物車的相關商品至ListItem
                SettingCartRelationItems(cartObj.CartId, cartObj.ltGifts, BuyType.贈送_耗材);
                SettingCartRelationItems(cartObj.CartId, cartObj.ltBundles, BuyType.租借_組合品);
                SettingCartRelationItems(cartObj.CartId, cartObj.ltSupplies, BuyType.加租_配件耗材);
                SettingCartRelationItems(cartObj.CartId, cartObj.ltAdditions, BuyType.加購);

                //座寬規格清單
                cartObj.ltSeatWidthAttrs = stockUtilObj.GetltSeatWidthAttrs();
                if (cartObj.ltSeatWidthAttrs != null && cartObj.ltSeatWidthAttrs.Count > 0)
                {
                    // A chosen seat width replaces AvailableQty with that width's quantity. If the
                    // chosen id is not in the list, the earlier value stays.
                    if (cartObj.SeatWidthAttrId > 0)
                    {
                        var seatWidthAttrObj = cartObj.ltSeatWidthAttrs.FirstOrDefault(o => o.Id == cartObj.SeatWidthAttrId);
                        if (seatWidthAttrObj != null)
                        {
                            cartObj.AvailableQty = seatWidthAttrObj.AvailableQty;
                        }
                    }
                    else
                    {
                        // With no width chosen, the smallest positive quantity is used. For widths
                        // with 3, 0 and 5 units, the result is 3. If every width has zero units,
                        // AvailableQty keeps its earlier value.
                        var ltSeatWidthAttr = cartObj.ltSeatWidthAttrs.Where(o => o.AvailableQty > 0).ToList();
                        if (ltSeatWidthAttr.Count > 0)
                        {
                            cartObj.AvailableQty = ltSeatWidthAttr.Min(o => o.AvailableQty);
                        }
                    }
                }

                //是否為電動床
                cartObj.IsElectricBed = cartObj.CategoryId == ElectricBedCateId;

                resultObj.Add(cartObj);
            }
        }

        return resultObj;
    }

    /// <summary>
    /// First resets every item's Stocks, CartId and BuyQty. It then copies quantity, buy type,
    /// period and dates from the first child row of parentCartId with the same buy type and
    /// product. Items with no such row end with CartId 0 and BuyQty 0.
    /// </summary>
    public void SettingCartRelationItems(long parentCartId, List<ListItem> list, BuyType enBuyType)
    {
        if (list != null && list.Count > 0)
        {
            // A null ltCartItemAll is treated as empty, so every item is simply reset.
            var ltCart = (ltCartItemAll ?? new List<CartItem>()).Where(o => o.ParentCartId == parentCartId).ToList();
            foreach (var item in list)
            {
                item.Stocks = new List<Core.Models.Stock.ListItem>();
                item.CartId = 0;
                item.BuyQty = 0;

                var cartObj = ltCart.FirstOrDefault(o => o.EN_BuyType == (int)enBuyType && o.ProductId == item.ProductId);
                if (cartObj != null)
                {
                    item.CartId = cartObj.CartId;
                    item.BuyQty = cartObj.Qty;
                    item.EN_BuyType = cartObj.EN_BuyType;
                    item.EN_PeriodType = cartObj.EN_PeriodType;
                    item.StartDate = cartObj.StartDate;
                    item.EndDate = cartObj.EndDate;
                }
            }
        }
    }
}
