/*
 * Serves two admin API actions on this partial controller. One lists active categories, filtered
 * by the caller's market and an optional parent. The other builds a recycle request's detail view
 * by loading records in a chain: brands, recycle main, recycle details, order details, then
 * product mains. It then shapes the receiver items on a background task while delivery data loads
 * at the same time, and returns both only when each is non-empty.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Models.Oem.Brand;
using ZendeVio.Admin.Models.Oem.Category;
using ZendeVio.Admin.Models.Oem.Member;
using ZendeVio.Admin.Models.Oem.Recycle;
using ZendeVio.Admin.Models.Oem.Tops;
using ZendeVio.Core;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Extensions;
using ZendeVio.Core.Helper;
using ZendeVio.Core.Models.Oem;
using ZendeVio.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace ZendeVio.Admin.WebApi;

public partial class OemController
{
  /// <summary>
  /// Purpose: Get category tree view
  /// </summary>
  /// <returns>[{Id:, ParentId:, Name:, MarketId:}]</returns>
  /// <response code="200">Return tree view list</response>
  [HttpGet("Category/AllTreeView")]
  public async Task<object> GetAllCateogryTreeView(long marketId = -1, long? parentId = null)
  {
    // A marketId of -1 means "use the current admin's market"; if the lookup still yields -1, the
    // filter below applies no market restriction.
    if (marketId == -1)
    {
      marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
    }
    // A parentId of null or -1 skips parent filtering, returning categories at every level.
    var categoryList = await _categoryRepo.ReadOnly()
      .Where(r => r.DeleteDatetime == null && r.Status == 1 && (marketId == -1 || r.MarketId == marketId) && (parentId == null || parentId == -1 || r.ParentId == parentId))
      .OrderBy(r => r.Sort).ThenBy(r => r.Id)
      .Select(r => new { r.Id, r.ParentId, r.Name, r.MarketId })
      .ToListAsync();
    return categoryList ?? [];
  }

  [HttpPost("Recycle/GetRecycleDetailsById")]
  public async Task<object> GetRecycleDetailsById([FromQuery] long id)
  {
    if (id == 0)
    {
      return new ApiResultObjT<RecycleRepObj>(ProcessCode.NotSpecified, null, null);
    }
    
    var marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
    // Brand ids of the admin's market limit the recycle main lookup, so a request from another
    // market reads as not existing.
    var brands = await _brandRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.MarketId == marketId).Select(b => b.Id).ToListAsync();
    var recycleMain = await _recycleMainRepo.ReadOnly().SingleOrDefaultAsync(r => r.DeleteDatetime == null && brands.Contains(r.BrandId) && r.Id == id);
    // The status check comes before the null check, so an unshipped request returns OrderNotPaid
    // rather than NotExists.
    if (recycleMain != null && recycleMain is { OrderDetailStatus: <= (short)OrderDetailStatus.PendingForShipping })
    {
      return new ApiResultObjT<RecycleRepObj>(ProcessCode.OrderNotPaid, null, null);
    }
    if (recycleMain == null)
    {
      return new ApiResultObjT<RecycleRepObj>(ProcessCode.NotExists, null, null);
    }
    // Each query narrows the next by keys from the last: detail order numbers pick order details,
    // whose sample numbers pick product mains.
    var recycleDetails = await _recycleRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.AllRecycled == true && r.RecycleMainId == id).ToListAsync();
    var orderDetailNumbers = recycleDetails.Select(r => r.RelatedOrderDetailNumber).ToList();
    var orderDetails = await _orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.AllRecycled == true && orderDetailNumbers.Contains(r.OrderDetailNumber)).ToListAsync();
    var prodNumbers = orderDetails.Select(r => r.ProdSampleNumber).ToList();
    var productMains = await _productMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && prodNumbers.Contains(r.ParentProdNumber)).ToListAsync();
    var itemTask = Task.Run(() =>
    {
      // The inner joins drop recycle details whose order detail or product is missing, and give
      // one row per matching pair.
      var itms = (from recycleDetail in recycleDetails
        join orderDetail in orderDetails on recycleDetail.RelatedOrderDetailNumber equals orderDetail.OrderDetailNumber
        join productMain in productMains on orderDetail.ProdSampleNumber equals productMain.ParentProdNumber
        select (ProdNumber: productMain.ParentProdNumber, Detail: orderDetail)).ToList();
      List<RecycleReceiverObj> itemList = [];
      // Each row keeps the order detail it was joined with, so details sharing a product keep
      // their own Id, order number and quantity.
      foreach (var (item, orderDetail) in itms)
      {
        // When several product mains share a number, the first loaded one supplies name, cost and
        // image.
        var procMain = productMains.FirstOrDefault(r => r.ParentProdNumber == item);
        if (procMain == null || orderDetail == null)
        {
          continue;
        }

        var attrNames = procMain.ProdName!.Split(CoreSettings.SeparatedSymbol)?.Where(r => !string.IsNullOrWhiteSpace(r)).ToList();
        var attrVal = procMain.PurchaseSpec!.Split(CoreSettings.SeparatedSymbol)?.Where(r => !string.IsNullOrWhiteSpace(r)).ToList();
        StringBuilder sb = new StringBuilder();
        // Specs are paired only when name and value segment counts match, e.g. names Color,Size
        // with values Red,L give "Color:Red , Size:L , "; otherwise PurchaseSpec is empty.
        if (attrNames is { Count: > 0 } && attrVal is { Count: > 0 } && attrNames.Count == attrVal.Count)
        {
          var combine = attrNames!.Zip(attrVal, (attr, spc) => $"{attr}:{spc} , ");
          foreach (var cb in combine)
          {
            sb.Append(cb);
          }
        }

        itemList.Add(new RecycleReceiverObj()
        {
          Id = orderDetail.Id,
          OrderNumber = orderDetail.OrderNumber,
          Amount = int.Parse(procMain.Cost!.ToString()) * orderDetail.Quantity,
          ProdName = procMain.ProdName,
          Thumbnail = Path.Combine(CoreSettings.UploadFileUrlPrefix!,procMain.Thumbnail!),
          PurchaseSpec = sb.ToString().Trim().TrimEnd(','),
          ProdNumber = procMain.ParentProdNumber,
          Quantity = orderDetail.Quantity
        });
      }

      return itemList;
    });

    // Delivery lookup starts before the item task is awaited, so both run at once over the recycle
    // details' order numbers.
    var deliveryTask = GetDeliveryTask(_adminService, _deliveryRepo, _aoMainRepo, _aoDetailRepo, _masterOrderRepo!, recycleDetails.Select(r=> r.RelatedOrderNumber).ToList()!);

    var receivers = await itemTask;
    var deliveries = await deliveryTask;
    // The result is reported as NoItems unless there is at least one receiver and one delivery.
    if (receivers == null || receivers.Count == 0 || deliveries == null || deliveries.Count == 0)
    {
      return new ApiResultObjT<RecycleRepObj>(ProcessCode.NoItems, null, null);
    }
    
    return new ApiResultObjT<RecycleRepObj>(ProcessCode.Success, null, new RecycleRepObj()
    {
      IsHandled = false,
      Receivers = receivers,
      Deliveries = deliveries
    });

    // Forwards to the purchase controller's delivery logic on a fresh instance, passing this
    // controller's repositories.
    static async Task<List<DeliveryObj>> GetDeliveryTask(IAdminService? service, IRepository<Delivery> delRepo, IRepository<AddressMain> aoMainRepo, IRepository<AddressDetail> aoDetailRepo, IRepository<OemOrderMain> masterRepo, List<string> orderNumbers)
    {
      return await new OemPurchaseController().GetDeliveryTask(service, delRepo, aoMainRepo, aoDetailRepo, masterRepo, orderNumbers);
    }
  }
}
