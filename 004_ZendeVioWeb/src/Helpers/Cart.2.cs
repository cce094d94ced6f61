/*
 * Builds the cart lines shown to the user by enriching each top-level cart item with custom
 * prices, stock quantities and related products. ltCartItems walks the items whose ParentCartId is
 * -1 and changes those same objects in place. For each one it builds a StockUtil Item from the
 * shared list properties, so those properties must be set before the call.
 * SettingCartRelationItems then copies quantity and rental terms from child cart rows onto the
 * related products of their parent.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums.OrderDetail;
using ZendeVio.Core.Models.Customize;
using ZendeVio.Core.Models.Product.Items;
using ZendeVio.Core.Models.ProductRelation;
using ZendeVio.Web.Models.Cart.Output;
using static ZendeVio.Core.Helpers.ProductHelper.StockUtil;

namespace ZendeVio.Web.Helpers;

public class Cart
{
    /// <summary>
    /// Every cart row, top-level and child, that ltCartItems and SettingCartRelationItems read;
    /// null or empty gives an empty result.
    /// </summary>
    public List<CartItem> ltCartItemAll { get; set; } = null;
    public List<ListItem> ltRelationAll { get; set; } = null;
    public List<ProductPrice> ltCustomizeProductPrices { get; set; } = null;
    public List<Stock> ltStockAll { get; set; } = null;
    public List<Stock> ltStoreStockAll { get; set; } = null;
    public List<OrderDetail> ltReservedDetailAll { get; set; } = null;
    public long WheelchairCateId { get; set; }
    public long ElectricBedCateId { get; set; }
    public List<Core.Models.ProductAttributes.ListItem> ltSeatWidthAttrAll { get; set; } = null;

    public List<CartItem> ltCartItems()
    {
        List<CartItem> data = new();

        if (ltCartItemAll != null && ltCartItemAll.Count > 0)
        {
            // Child rows are skipped here; they are only reached through SettingCartRelationItems
            // by their ParentCartId.
            foreach (var cartObj in ltCartItemAll
                .Where(o => o.ParentCartId == -1)
                .OrderBy(o => o.StartDate)
                    .ThenBy(o => o.EndDate)
                        .ThenBy(o => o.ProductName)
                )
            {
                if (ltCustomizeProductPrices != null && ltCustomizeProductPrices.Count > 0)
                {
                    // Only the first price entry for a product is used.
                    var productPrice = ltCustomizeProductPrices.FirstOrDefault(o => o.ProductId == cartObj.ProductId);

                    if (productPrice != null)
                    {
                        // A custom value replaces the item's value only when positive, so zeros
                        // mean keep the item's own price; e.g. SalePrice 0 and MonthlyCharge 500
                        // change only MonthlyCharge.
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

                // The Item gets this product's identity plus the shared relation, stock and
                // reservation lists, and computes quantities and related items from them.
                Item stockUtil = new()
                {
                    MainProductId = cartObj.ProductId,
                    ProductType = cartObj.EN_ProductType,
                    SeatWidthAttrId = cartObj.SeatWidthAttrId,

                    ltRelationAll = this.ltRelationAll,
                    ltStockAll = this.ltStockAll,
                    ltStoreStockAll = this.ltStoreStockAll,
                    ltReservedDetailAll = this.ltReservedDetailAll,

                    CategoryId = cartObj.CategoryId,
                    WheelchairCateId = this.WheelchairCateId,
                    ltSeatWidthAttrAll = this.ltSeatWidthAttrAll
                };

                cartObj.AvailableQty = stockUtil.AvailableQty;
                cartObj.StoreStockQty = stockUtil.StoreStockQty;
                cartObj.ltGifts = stockUtil.GetltRelationItems(ZendeVio.Core.Enums.ProductRelation.RelationType.Gift);
                cartObj.ltSupplies = stockUtil.GetltRelationItems(ZendeVio.Core.Enums.ProductRelation.RelationType.Supply);
                cartObj.ltAdditions = stockUtil.GetltRelationItems(ZendeVio.Core.Enums.ProductRelation.RelationType.Addition);
                cartObj.ltBundles = stockUtil.GetltRelationItems(ZendeVio.Core.Enums.ProductRelation.RelationType.Bundle);

                // Must run after the relation lists are assigned above, since it fills the objects
                // inside them.
                SettingCartRelationItems(cartObj.CartId, cartObj.ltGifts, BuyType.Gift);
                SettingCartRelationItems(cartObj.CartId, cartObj.ltBundles, BuyType.Bundle);
                SettingCartRelationItems(cartObj.CartId, cartObj.ltSupplies, BuyType.Supply);
                SettingCartRelationItems(cartObj.CartId, cartObj.ltAdditions, BuyType.Addition);

                cartObj.ltSeatWidthAttrs = stockUtil.GetltSeatWidthAttrs();

                // When the product has seat-width attributes, the stock of a width overrides the
                // general AvailableQty.
                if (cartObj.ltSeatWidthAttrs != null && cartObj.ltSeatWidthAttrs.Count > 0)
                {
                    // A null or positive id takes the quantity of the attribute with that id, and
                    // keeps the general quantity if none matches.
                    if (cartObj.SeatWidthAttrId == null || cartObj.SeatWidthAttrId > 0)
                    {
                        var seatWidthStockObj = cartObj.ltSeatWidthAttrs.FirstOrDefault(o => o.Id == cartObj.SeatWidthAttrId);

                        if (seatWidthStockObj != null)
                        {
                            cartObj.AvailableQty = seatWidthStockObj.AvailableQty;
                        }
                    }
                    else if (cartObj.ltSeatWidthAttrs.Where(o => o.AvailableQty > 0).Count() > 0)
                    {
                        cartObj.AvailableQty = cartObj.ltSeatWidthAttrs.Where(o => o.AvailableQty > 0).Min(o => o.AvailableQty);
                    }
                }

                // Set by comparing the category with ElectricBedCateId.
                cartObj.IsElectricBed = (cartObj.CategoryId == this.ElectricBedCateId);

                data.Add(cartObj);
            }
        }

        return data;
    }

    /// <summary>
    /// Marks related products that the cart already holds as child rows of parentCartId with the
    /// given buy type. Does nothing when list or ltCartItemAll is null or empty.
    /// </summary>
    public void SettingCartRelationItems(long parentCartId, List<ListItem> list, BuyType enBuyType)
    {
        if (list != null && list.Count > 0 && this.ltCartItemAll != null && this.ltCartItemAll.Count > 0)
        {
            var tempCartList = this.ltCartItemAll.Where(o => o.ParentCartId == parentCartId).ToList();

            if (tempCartList != null && tempCartList.Count > 0)
            {
                foreach (var item in list)
                {
                    // Stocks is reset to an empty list for every related item, but only when the
                    // parent has child rows.
                    item.Stocks = new List<Core.Models.Stock.ListItem>();

                    // A child row matches on both buy type and product id, so the same product
                    // under another buy type is not taken; the first match wins.
                    var cartObj = tempCartList.FirstOrDefault(o => o.EN_BuyType == (int)enBuyType && o.ProductId == item.ProductId);

                    if (cartObj != null)
                    {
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
}
