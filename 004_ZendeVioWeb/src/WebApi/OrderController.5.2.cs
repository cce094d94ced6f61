/*
 * Serves the rental-renewal and new-order screens. A renewal draft is built from an existing
 * order: its product, attribute, delivery and invoice data are loaded, and a priced detail is made
 * for each active main item whose product is recovered. That draft is then repriced from current
 * product charges before renewal freight is applied. For new orders, one product's stock,
 * relations and seat-width options are gathered, and cart freight is recalculated through the
 * freight service. Each endpoint first resolves the current user and returns null when there is
 * none; the user's store scopes every product lookup.
 */
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeVio.Web.WebApi
{
  public partial class OrderController : BaseApiController
  {
    private async Task<List<Web.Models.OrderMain.ListTypeItem>> OrderItemsForListType(
      List<Core.Models.OrderMain.FullItem> ltMainAll)
    {
      var ltRes = new List<Web.Models.OrderMain.ListTypeItem>();

      var ltProducts = new List<Core.Entities.ProductMain>();
      // With no user, no products are fetched and an empty list is returned.
      var userObj = await CheckAndGetUser();
      if (userObj != null)
      {
        var ltProductIds = new List<long>();
        foreach (var item in ltMainAll)
          if (item.Details.List != null)
            ltProductIds.AddRange(item.Details.List.Select(o => o.ProductId).ToList());
        // Product ids are gathered from every order and may repeat; the helper pairs each order's
        // details with this single product list.
        ltProducts = await _productService.GetList(ltProductIds, userObj.StoreId);
        ltRes = Helpers.Order.GetOrderItemsForListType(ltMainAll, ltProducts);
      }

      return ltRes;
    }

    #region 續租單

    [HttpGet]
    public async Task<object> GetRenewOrder([FromQuery] long orderId, [FromQuery] int listType)
    {
      Velvevio.Debug.AppendLog("========================== GetRenewOrder Start ==========================");

      var userObj = await CheckAndGetUser();

      if (userObj != null)
      {
        // Enum.Parse is given the integer as text, so any number is accepted, including one with
        // no named member.
        var listTypeEnum = (Core.Enums.Order.ListType)System.Enum.Parse(
          typeof(Core.Enums.Order.ListType), listType.ToString());
        var ltOrder = await GetOrderListWithType(listTypeEnum, orderId);
        if (ltOrder == null || ltOrder.Count() == 0)
          throw new Core.Middlewares.CustomException<Core.Enums.ApiStatus>(
            Core.Enums.ApiStatus.ApiStatusEnum.ApiNotFound);

        #region Buisness Logic

        // Only the first order returned is used for the renewal.
        var orderObj = ltOrder.First();
        var ltProductIds = new List<long>();

        // 撈出非耗材商品有用到的所有 Ids
        if (orderObj.Details.List != null)
        {
          // Gift, bundle, supply and addition ids are added so that one product query covers every
          // item the renewal might reference.
          ltProductIds = orderObj.Details.List.Select(o => o.ProductId).ToList();
          foreach (var item in orderObj.Details.List)
          {
            if (item.ltGifts != null)
              ltProductIds.AddRange(item.ltGifts.Select(o => o.ProductId));

            if (item.ltBundles != null)
              ltProductIds.AddRange(item.ltBundles.Select(o => o.ProductId));

            if (item.ltSupplies != null)
              ltProductIds.AddRange(item.ltSupplies.Select(o => o.ProductId));

            if (item.ltAdditions != null)
              ltProductIds.AddRange(item.ltAdditions.Select(o => o.ProductId));
          }
        }

        // 撈出所有可能會用到的商品清單 (訂單關聯商品可能已下架)
        var ltProductAll = await _productService.GetList(ltProductIds, userObj.StoreId);

        // 撈出可能會有用到的 Attributes
        var ltAttributesAll = await _productService.GetProductAttributes();

        // 建立續租單
        var renewOrder = new Models.RenewOrder.Main();
        // The draft is filled from the existing order first. Delivery, invoice and Details are
        // assigned afterwards, so they replace whatever this step put there.
        Core.Helpers.ConvertHelper.Reflection<Models.RenewOrder.Main, Core.Models.OrderMain.FullItem>(renewOrder, orderObj);

        // 撈出「配送資訊」、「發票資訊」
        renewOrder.Delivery = await _orderService.GetDeliveryObj(orderObj.Id, Core.Enums.OrderAddress.Type.RenewDelivery);
        renewOrder.Invoice = await _orderService.GetInvoiceObj(orderObj.Id);

        // 建立續租明細
        renewOrder.Details = new List<Models.RenewOrder.Detail>();
        if (ltProductAll != null && orderObj.Details.List != null)
        {
          // This is the latest end date among rent items only. With no rent items, Max over the
          // nullable dates yields null.
          var lastlyEndDate = orderObj.Details.List
            .Where(o => o.EN_BuyType == (int)Core.Enums.Product.BuyType.Rent)
            .Max(o => o.EndDate);
          renewOrder.LastlyEndDate = lastlyEndDate;
          // ApplyDate and LastlyEndDate are set only when products were found and the order has
          // details.
          renewOrder.ApplyDate = System.DateTime.Today.AddDays(1);

          // 抓出「有效的」主商品
          var ltMainItems = orderObj.Details.List
            .Where(o => o.EN_Status < (int)Core.Enums.OrderDetail.Status.CustomerCancel && o.ParentProductId == -1)
            .OrderBy(o => o.StartDate).ThenBy(o => o.EndDate).ThenBy(o => o.ProductName)
            .ToList();
          foreach (var item in ltMainItems)
          {
            var detail = new Models.RenewOrder.Detail();
            Core.Helpers.ConvertHelper.Reflection<Models.RenewOrder.Detail, Core.Models.OrderDetail.DetailItem>(detail, item);

            #region 更新一些資料
            // 更新「座寬」名稱
            if (detail.SeatWidthAttrId > 0)
            {
              // The seat-width name is looked up by id among attributes of the SeatWidth type. If
              // there is no match, the copied name is kept.
              var attrObj = ltAttributesAll.FirstOrDefault(o =>
                o.EN_Type == (int)Core.Enums.ProductAttributes.Type.SeatWidth && o.Id == detail.SeatWidthAttrId);
              if (attrObj != null)
                detail.SeatWidthAttrName = attrObj.Name;
            }

            detail.EN_RenewStatus = (int)Core.Enums.OrderDetail.RenewStatus.Pending;
            // Each renewal begins the day after the item's current end date, so an item ending on
            // day D renews from D+1. The end date then follows from the item's period type.
            detail.RenewStartDate = item.EndDate.Value.AddDays(1);
            detail.RenewEndDate = Core.Helpers.OrderHelper.GetEndDate(detail.RenewStartDate.Value, item.EN_PeriodType);
            #endregion

            // 只有回收的主商品會產續租單
            var productObj = ltProductAll.Where(o => o.Id == item.ProductId).FirstOrDefault();
            // A detail is built for every main item, but only those whose product exists and has
            // EN_Recovery == 1 are added. Only gifts, bundles and supplies are carried into the
            // renewal detail.
            if (productObj != null && productObj.EN_Recovery == 1)
            {
              detail.ltGifts = Helpers.Order.GetRenewRelationItems(item.ltGifts, ltProductAll);
              detail.ltBundles = Helpers.Order.GetRenewRelationItems(item.ltBundles, ltProductAll);
              detail.ltSupplies = Helpers.Order.GetRenewRelationItems(item.ltSupplies, ltProductAll);
              renewOrder.Details.Add(detail);
            }
          }
        }

        #endregion

        Velvevio.Debug.AppendLog("========================== GetRenewOrder End ==========================");

        return renewOrder;
      }

      return null;
    }

    /// <summary>
    /// Reprices a renewal draft sent back by the client, taking unit prices from current product
    /// data rather than the values in the body.
    /// </summary>
    [HttpPost]
    public async Task<object> CalculateRenew([FromBody] Models.RenewOrder.Main patchBody)
    {
      Velvevio.Debug.AppendLog("========================== CalculateRenew Start ==========================");

      var userObj = await CheckAndGetUser();

      if (userObj != null)
      {
        // 把輸入資料轉成 Order 格式
        var orderObj = new Models.RenewOrder.Main();
        Core.Helpers.ConvertHelper.Reflection(orderObj, patchBody);
        // The user's cash-on-delivery flags override any sent in the body.
        orderObj.IsCodConsumableFee = userObj.isCodConsumableFee;
        orderObj.IsCodFreight = userObj.isCodFreight;

        // With no details, the copy is returned without repricing or freight.
        if (orderObj.Details != null && orderObj.Details.Count > 0)
        {
          Velvevio.Debug.AppendLog("--------------------------- 價格檢查 ---------------------------");

          // 抓出所有 Product 的 Id
          var ltProductIds = orderObj.Details.Select(x => x.ProductId).ToList();

          foreach (var item in orderObj.Details)
          {
            if (item.ltSupplies != null && item.ltSupplies.Count > 0)
              ltProductIds.AddRange(item.ltSupplies.Select(o => o.ProductId).ToList());
          }

          var ltProductAll = await _productService.GetList(ltProductIds, userObj.StoreId);
          // An empty product result stops the request as not found. A single missing product id
          // fails later, inside the loop, with ApiProductNotFound.
          if (ltProductAll == null || ltProductAll.Count == 0)
            throw new Core.Middlewares.CustomException<Core.Enums.ApiStatus>(
              Core.Enums.ApiStatus.ApiStatusEnum.ApiNotFound);

          foreach (var item in orderObj.Details)
          {
            var productObj = ltProductAll.FirstOrDefault(o => o.Id == item.ProductId);
            if (productObj == null)
              throw new Core.Middlewares.CustomException<Core.Enums.ApiStatus>(
                Core.Enums.ApiStatus.ApiStatusEnum.ApiProductNotFound);

            // 重新計算單價
            if (item.PeriodType == Core.Enums.OrderDetail.PeriodType.Weekly)
              item.UnitPrice = productObj.WeeklyCharge;
            else if (item.PeriodType == Core.Enums.OrderDetail.PeriodType.Monthly)
              item.UnitPrice = productObj.MonthlyCharge;

            if (item.ltSupplies != null && item.ltSupplies.Count > 0)
            {
              foreach (var item2 in item.ltSupplies)
              {
                productObj = ltProductAll.FirstOrDefault(o => o.Id == item2.ProductId);
                if (productObj == null)
                  throw new Core.Middlewares.CustomException<Core.Enums.ApiStatus>(
                    Core.Enums.ApiStatus.ApiStatusEnum.ApiProductNotFound);

                // A supply with EN_RenewCharged == 0 is free on renewal. Otherwise it uses the
                // parent item's period to pick its weekly or monthly charge, so a supply under a
                // monthly item costs its MonthlyCharge.
                if (productObj.EN_RenewCharged == 0)
                  item2.UnitPrice = 0;
                else if (item.PeriodType == Core.Enums.OrderDetail.PeriodType.Weekly)
                  item2.UnitPrice = productObj.WeeklyCharge;
                else if (item.PeriodType == Core.Enums.OrderDetail.PeriodType.Monthly)
                  item2.UnitPrice = productObj.MonthlyCharge;
              }
            }
          }

          #region 處理運費

          // Freight is computed only after all unit prices are set, and the returned object
          // replaces the draft.
          orderObj = await HandleRenewFreightage(orderObj, userObj);

          #endregion
        }

        Velvevio.Debug.AppendLog("========================== CalculateRenew End ==========================");

        return orderObj;
      }

      return null;
    }

    #endregion

    #region 新增訂單
    /// <summary>
    /// 填寫訂單時，取得該商品相關資訊
    /// </summary>
    [HttpGet]
    public async Task<object> GetProduct([FromQuery] long pid, [FromQuery] long oid)
    {
      var userObj = await CheckAndGetUser();
      if (userObj != null)
      {
        var storeId = userObj.StoreId;

        // 檢查商品是否可用
        var productObj = await _productService.GetOne(pid, storeId, true);
        // A product that is not found stops the request. Everything below therefore runs with a
        // product present.
        if (productObj == null)
          throw new Core.Middlewares.CustomException<Core.Enums.ApiStatus>(
            Core.Enums.ApiStatus.ApiStatusEnum.ApiNotFound);

        var resObj = new Models.OrderDetail.Item();
        if (productObj != null)
        {
          Core.Helpers.ConvertHelper.Reflection(resObj, productObj);
          resObj.ProductId = productObj.Id;
          resObj.ProductName = productObj.Name;
          // A new line defaults to quantity 1, the rent buy type and ship place A.
          resObj.Qty = 1;
          resObj.EN_BuyType = (int)Core.Enums.Product.BuyType.Rent;
          resObj.EN_ShipPlace = (int)Core.Enums.Product.ShipPlace.A;

          var productMainIds = new List<long>() { productObj.Id };

          // 7. 如果是主商品，撈出關聯商品
          // 此 pid 一定是主商品
          var ltRelationAll = await _productService.GetProductRelationList(pid, storeId);
          if (ltRelationAll != null && ltRelationAll.Count > 0)
          {
            productMainIds.AddRange(ltRelationAll.Select(o => o.ProductId).ToList());
            // The main product and its related products are queried together. Distinct keeps an id
            // that appears in both from being queried twice.
            productMainIds = productMainIds.Distinct().ToList();
          }

          // 撈出商品相關資訊
          var ltStockAll = await _stockService.GetStocks(
            productMainIds, Core.Enums.Stock.Status.Normal, storeId);
          // Reserved details are read with oid, so the order being edited is part of that call.
          var ltReservedDetailAll = await _orderService.GetReservedOrderDetails(productMainIds, oid);
          var wheelchairCateId = await _sysConfigService.GetCateId_Wheelchair();
          var ltAttrSeatWidthAll = await _productService.GetltAttributes(
            Core.Enums.ProductAttributes.Type.SeatWidth);

          // The stock helper combines stock, reservations, relations and seat-width attributes to
          // derive availability for the main product and its relations.
          var mainObj = new Core.Helpers.ProductHelper.StockUtil.Item
          {
            MainProductId = productObj.Id,
            ProductType = (long)productObj.EN_ProductType,
            ltRelationAll = ltRelationAll,
            ltStockAll = ltStockAll,
            ltReservedDetailAll = ltReservedDetailAll,
            CategoryId = productObj.CategoryId,
            WheelchairCateId = wheelchairCateId,
            ltSeatWidthAttrAll = ltAttrSeatWidthAll
          };

          // 主商品可用量
          resObj.AvailableQty = mainObj.AvailableQty;

          // 主商品 -> 關聯商品
          resObj.ltRelationsGifts = mainObj.GetltRelationItems(Core.Enums.ProductRelation.RelationType.Gift);
          resObj.ltRelationsSupplies = mainObj.GetltRelationItems(Core.Enums.ProductRelation.RelationType.Supply);
          resObj.ltRelationsAdditions = mainObj.GetltRelationItems(Core.Enums.ProductRelation.RelationType.Addition);
          resObj.ltRelationsBundles = mainObj.GetltRelationItems(Core.Enums.ProductRelation.RelationType.Bundle);

          // 2. 電動輪椅可以挑選座寬
          resObj.ltSeatWidthAttrs = mainObj.GetltSeatWidthAttrs();
          if (resObj.ltSeatWidthAttrs != null && resObj.ltSeatWidthAttrs.Count > 0)
          {
            // When seat widths exist, availability becomes the smallest positive per-width
            // quantity, or 0 if none is positive. Widths with 3, 0 and 5 give min(3, 5) = 3.
            resObj.AvailableQty = resObj.ltSeatWidthAttrs
              .Where(o => o.AvailableQty > 0)
              .Select(o => o.AvailableQty)
              .DefaultIfEmpty(0)
              .Min();
          }
        }

        return resObj;
      }

      return null;
    }
    /// <summary>
    /// 建立訂單時 - 計算訂單金額相關
    /// </summary>
    [HttpPost]
    public async Task<object> CalculateOrder([FromBody] Models.Order.Input.CalculateOrder patchBody)
    {
      var userObj = await CheckAndGetUser();

      if (userObj != null)
      {
        // 檢查主檔是否存在
        await _orderService.CheckAndGetOrderMain(patchBody.Id);

        // 檢查輸入欄位的資料型態是否正確 & 把輸入資料轉成 Order 格式
        var orderObj = new Models.OrderMain.Item();
        // Delivery must be present in the body, because its zip code is read below without a null
        // check.
        Core.Helpers.ConvertHelper.Reflection(orderObj, patchBody);

        // 計算運費
        var freightOrder = new Core.Models.Freight.Order();
        freightOrder.EN_ShippingMethod = orderObj.EN_ShippingMethod;
        freightOrder.ZipCode = orderObj.Delivery.ZipCode;

        if (orderObj.Details.List != null)
        {
          // The freight service receives only product, freight-type, existing freightage and date
          // fields for each line.
          freightOrder.ltDetailItems = orderObj.Details.List.Select(o => new Core.Models.Freight.Order.DetailItem
          {
            ProductId = o.ProductId,
            ProductName = o.ProductName,
            FreightTypeId = o.FreightTypeId,
            DeliveryFreightage = o.DeliveryFreightage,
            TakebackFreightage = o.TakebackFreightage,
            StartDate = o.StartDate,
            EndDate = o.EndDate
          }).ToList();
        }

        var ltResFreightage = await _freightService.HandleOrderFreightage(
          freightOrder, userObj.StoreId, userObj.MarketId);

        // From here on, freightOrder holds the service's recalculated result, not the request
        // built above.
        freightOrder = ltResFreightage;

        if (orderObj.Details.List != null)
        {
          orderObj.Details.IsCodConsumableFee = userObj.isCodConsumableFee;
          orderObj.Details.IsCodFreight = userObj.isCodFreight;

          foreach (var cartItem in orderObj.Details.List)
          {
            cartItem.IsCodConsumableFee = userObj.isCodConsumableFee;

            if (freightOrder.ltDetailItems != null)
            {
              // Freight is matched by ProductId, so cart lines that share a product all take the
              // first matching freight item. A line with no match keeps the freightage it was sent
              // with.
              var freightItem = freightOrder.ltDetailItems.FirstOrDefault(o => o.ProductId == cartItem.ProductId);
              if (freightItem != null)
              {
                cartItem.DeliveryFreightage = freightItem.DeliveryFreightage;
                cartItem.TakebackFreightage = freightItem.TakebackFreightage;
              }
            }
          }
        }

        return orderObj;
      }

      return null;
    }
    #endregion
  }
}
