/*
 * Handles an HTTP GET that returns one OEM recycle record, chosen by route id, as a RecycleItem
 * holding its delivery data, the order's market id and one entry per recycled line with the stock
 * units tied to that line. It first loads the recycle main row. It then gets the delivery object,
 * then the recycle details joined to their order details, then the stock rows reached through
 * recycle detail stocks, then product attributes, and finally the parent order main. Every query
 * skips rows whose DeleteDatetime is set. A missing recycle row, a delivery with a negative Id or
 * a missing order main each end the request with a NotFound CustomException.
 */
#region

using ZendeVio.Admin.Session;
using ZendeVio.Admin.Services;
using ZendeVio.Core.Attributes;
using ZendeVio.Core.Commons;
using ZendeVio.Core.Constants;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Enums.Customer;
using ZendeVio.Core.Enums.OemAccount;
using ZendeVio.Core.Enums.OemProduct;
using ZendeVio.Core.Enums.Product;
using ZendeVio.Core.Enums.Stock;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models.Stock;
using ZendeVio.Infrastructure.Helpers;
using ZendeVio.Infrastructure.Repositories;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZendeVio.Core.Enums.HealthInsurance;
using ZendeVio.Core.Enums.Recycle;
using Newtonsoft.Json;
using Velvevio;
using System.Linq;
using ZendeVio.Admin.Controllers.Oem;
using ZendeVio.Admin.Models;
using ZendeVio.Admin.Models.Oem;
using ZendeVio.Admin.Models.Oem.Recycle;
using ZendeVio.Admin.WebApi.Commons.TransferObjects;
using ZendeVio.Core.Enums.UserBehavior;
using ZendeVio.Core.Models;
using ZendeVio.Core.Models.Oem;
using ZendeVio.Core.Models.Oem.Order;
using ZendeVio.Core.Models.OemAccount;
using ZendeVio.Core.Models.OemOrder;
using ZendeVio.Core.Models.UserBehavior;
using ZendeVio.Infrastructure.Enums;
using ZendeVio.Infrastructure.Extensions;
using ZendeVio.Admin.Session.Models;
using Microsoft.Extensions.Options;
using ZendeVio.Admin.Models.Oem.Account;

#endregion


namespace ZendeVio.Admin.WebApi
{
    public partial class OemController : BaseApiController
    {
        /// <summary>
        /// The long route constraint means a non-numeric id does not match this action at all.
        /// </summary>
        [HttpGet("{id:long}")]
        public async Task<Models.Oem.Recycle.RecycleItem> GetRecycle(
           [FromRoute] long id)
        {
            Velvevio.Debug.AppendLog("=============== OemController.GetRecycle ===============");
            
            // The type filter means an id that belongs to a recycle record of another type, or to
            // a soft-deleted one, gives NotFound just as an unknown id does.
            var entity = await _recycleMainRepo.ReadOnly()
               .Where(r => r.DeleteDatetime == null
                           && r.EN_Type == (int)RecycleType.Oem
                           && r.Id == id)
               .FirstOrDefaultAsync();

            if (entity == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            var entityDto = new Models.Oem.Recycle.RecycleItem();
            // The DTO is filled from the entity first, so the explicit assignments after this call
            // replace whatever it set for those members.
            ConvertHelper.Reflection(entityDto, entity);
            entityDto.EN_RecycleType = (short)RecycleType.Oem;
            // Creator and modifier names come from two separate lookups by member id.
            entityDto.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
            entityDto.ModifierName = await _adminService.GetMemberName(entity.ModifierId);

            var deliveryObj = await _oemDeliveryService.GetDeliveryObj(entity.OrderMainId, OrderAddress.Type.Oem);
            // Here a missing delivery shows up as a negative Id rather than null, so the check is
            // on Id. The order main id is logged before NotFound is thrown.
            if (deliveryObj.Id < 0)
            {
                Velvevio.Debug.AppendLog("回收 OemOrderAddress == null, OrderMainId: " + entity.OrderMainId);
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            entityDto.Delivery = deliveryObj;

            // 訂單詳細資料
            var ltOemOrderRecycleDetails = await _recycleDetailRepo.ReadOnly()
               .Where(r => r.DeleteDatetime == null
                           && r.RecycleId == entity.Id)
               .Join(
                  _orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null),
                  recycle => recycle.OrderDetailId,
                  order => order.Id,
                  (_recycle, _order) => new
                  {
                      recycleDetail = _recycle,
                      oemDetail = _order
                  })
               .ToListAsync();

            var ltProduct = await _oemService.GetProductList(
               ltOemOrderRecycleDetails.Select(o => o.oemDetail.ProductId).ToList());

            // 庫存資料
            var ltOemOrderRecycleDetailStocks = await _recycleDetailStockRepo.ReadOnly()
               .Where(r => r.DeleteDatetime == null
                           && ltOemOrderRecycleDetails.Select(o => (long)o.recycleDetail.Id)
                              .Contains(r.RecycleDetailId))
               .Join(
                  _stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null)
                  ,
                  detailStock => detailStock.StockId,
                  stock => stock.Id,
                  (_detailStock, _stock) => new
                  {
                      detailId = _detailStock.RecycleDetailId,
                      detailStockId = _detailStock.Id,
                      stockId = _stock.Id,
                      propertyNo = _stock.PropertyNo,
                      status = _stock.Status,
                      orderMainId = _stock.OrderMainId,
                      orderDetailId = _stock.OrderDetailId
                  }
               ).ToListAsync();

            // 規格資料表
            var ltProductAttributes = await _productService.GetProductAttributes();

            // The parent order is read only to copy its OemMarketId onto the result.
            var oemOrderEntity = await _orderMainRepo.ReadOnly()
               .Where(r => r.DeleteDatetime == null
                           && r.Id == entity.OrderMainId)
               .FirstOrDefaultAsync();

            if (oemOrderEntity == null)
            {
                Velvevio.Debug.AppendLog("回收 OemOrderMain == null, OrderMainId: " + entity.OrderMainId);
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            entityDto.OemMarketId = oemOrderEntity.OemMarketId;

            entityDto.Details = new List<Models.Recycle.Output.OemDetailItem>();

            // Each item is one pair from the inner join. A recycle detail whose order detail is
            // deleted or absent has no pair, so it never appears in Details.
            foreach (var item in ltOemOrderRecycleDetails)
            {
                // ProductId and Qty come from the recycle detail, while the product name, code,
                // cover image and seat width come from the order detail it points to.
                var detail = new Models.Recycle.Output.OemDetailItem()
                {
                    Id = item.recycleDetail.Id,
                    OrderDetailId = item.recycleDetail.OrderDetailId,
                    ProductId = item.recycleDetail.ProductId,
                    Qty = item.recycleDetail.Qty,
                    SeatWidthAttrId = item.oemDetail.SeatWidthAttrId,
                    ProductName = item.oemDetail.ProductName,
                    ProductCode = item.oemDetail.ProductCode,
                    CoverImage = item.oemDetail.CoverImage,
                    Stocks = new List<Models.Recycle.Output.OemDetailStock>()
                };

                // The seat width name is set only when the id is positive and an attribute with
                // EN_Type 200 and that id exists. For example, SeatWidthAttrId 0 skips the lookup,
                // and an id with no match leaves SeatWidthAttrName unset.
                if (detail.SeatWidthAttrId > 0)
                {
                    var attributeDto = ltProductAttributes.FirstOrDefault(o =>
                        o.EN_Type == 200 && o.Id == detail.SeatWidthAttrId);

                    if (attributeDto != null)
                    {
                        detail.SeatWidthAttrName = attributeDto.Name;
                    }
                }

                // 找每個商品使用的庫存
                detail.Stocks = ltOemOrderRecycleDetailStocks
                   .Where(o => o.detailId == item.recycleDetail.Id)
                   .Select(o => new Models.Recycle.Output.OemDetailStock()
                   {
                       RecycleDetailStockId = o.detailStockId,
                       StockId = o.stockId,
                       PropertyNo = o.propertyNo,
                       StockStatus = (StockStatus.StatusEnum)o.status,
                       OrderMainId = o.orderMainId,
                       OrderDetailId = o.orderDetailId
                   })
                   .OrderBy(o => o.PropertyNo)
                   .ToList();

                // Each detail keeps only the stock rows whose recycle detail id matches its own,
                // sorted by PropertyNo.
                entityDto.Details.Add(detail);
            }

            // 排序
            entityDto.Details = entityDto.Details
               .OrderBy(o => o.ProductName)
               .ToList();

            // Details were re-sorted by ProductName just above, so the order returned by the join
            // query is not kept in the response.
            return entityDto;
        }
    }
}
