/*
 * Builds the admin view of one recycle record of type 200 for the OEM area and throws NotFound if
 * the record, its recycle delivery address or its order is missing. It first loads the main
 * recycle row. It then loads the delivery and joins the recycle details with their order details.
 * Stock rows for those details come through the detail-stock link table. The order supplies the
 * market id. Each detail is then assembled in memory with its seat-width attribute name and its
 * stock list, and the details are sorted by product name.
 */
using static ZendeVio.Admin.Models.Oem.Recycle;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Velvevio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeVio.Admin.WebApi
{
    public partial class OemController : BaseApiController
    {
        #region --- Recycle ---

        [HttpGet]
        public async Task<object> GetRecycle(long id)
        {
            Debug.AppendLog("=============== OemController.GetRecycle ===============");
            // Only rows that are not soft-deleted and have EN_Type 200 are found, so an id that
            // belongs to another recycle type also ends in NotFound.
            var entity = await _recycleMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.EN_Type == 200 && r.Id == id).FirstOrDefaultAsync();
            if (entity is null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            var result = new RecycleItem();
            // Reflection copies the entity's values into the output first, so the assignments
            // below override or add to what it set.
            result.Reflection(entity);
            result.EN_RecycleType = 200;
            result.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
            result.ModifierName = await _adminService.GetMemberName(entity.ModifierId);

            var delivery = await _oemDeliveryService.GetDeliveryObj(entity.OrderMainId, OrderAddress.Type.回收);
            // The delivery service signals a missing address with a negative Id rather than null,
            // so this check, not a null check, decides the NotFound.
            if (delivery.Id < 0)
            {
                Debug.AppendLog($"回收 OemOrderAddress == null, OrderMainId: {entity.OrderMainId}");
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            result.Delivery = delivery;

            // This is an inner join, so a recycle detail whose order detail is soft-deleted or
            // missing is left out of the result entirely.
            var ltOemOrderRecycleDetails = await _recycleDetailRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && r.RecycleId == entity.Id)
                .Join(_orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null),
                    recycle => recycle.OrderDetailId,
                    order => order.Id,
                    (_recycle, _order) => new { recycleDetail = _recycle, oemDetail = _order })
                .ToListAsync();

            var lt_productId = ltOemOrderRecycleDetails.Select(o => o.oemDetail.ProductId).ToList();
            var ltProductMain = await _oemService.GetProductList(lt_productId);

            // The Contains over the in-memory detail ids restricts stock links to this record's
            // details. With no details, no stock rows match.
            var ltRecycleDetailStock = await _recycleDetailStockRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && ltOemOrderRecycleDetails.Select(o => o.recycleDetail.Id).Contains(r.RecycleDetailId))
                .Join(_stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null),
                    detailStock => detailStock.StockId,
                    stock => stock.Id,
                    (_detailStock, _stock) => new
                    {
                        detailId = _detailStock.RecycleDetailId,
                        stockId = _stock.Id,
                        propertyNo = _stock.PropertyNo,
                        status = _stock.Status,
                        orderMainId = _stock.OrderMainId,
                        orderDetailId = _stock.OrderDetailId
                    })
                .ToListAsync();

            // Attributes are loaded once and searched in memory for every detail, instead of being
            // queried once per detail.
            var ltAttributes = await _productService.GetProductAttributes(null);

            var orderMain = await _orderMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.Id == entity.OrderMainId).FirstOrDefaultAsync();
            if (orderMain is null)
            {
                Debug.AppendLog($"回收 OemOrderMain == null, OrderMainId: {entity.OrderMainId}");
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            result.OemMarketId = orderMain.OemMarketId;
            result.Details = new List<Admin.Models.Recycle.Output.OemDetailItem>();

            foreach (var item in ltOemOrderRecycleDetails)
            {
                var detail = new Admin.Models.Recycle.Output.OemDetailItem
                {
                    Id = item.recycleDetail.Id,
                    OrderDetailId = item.recycleDetail.OrderDetailId,
                    ProductId = item.recycleDetail.ProductId,
                    Qty = item.recycleDetail.Qty,

                    SeatWidthAttrId = item.oemDetail.SeatWidthAttrId,
                    ProductName = item.oemDetail.ProductName,
                    ProductCode = item.oemDetail.ProductCode,
                    CoverImage = item.oemDetail.CoverImage,

                    Stocks = new List<Admin.Models.Recycle.Output.OemDetailStock>()
                };

                // The pattern `is > 0` is false for null as well as for zero or negative ids, so
                // those details keep no seat-width name.
                if (detail.SeatWidthAttrId is > 0)
                {
                    // Both the 座寬 type and the id must match, so an id that points at an attribute
                    // of another type leaves the name unset.
                    var attributes = ltAttributes.FirstOrDefault(o => o.EN_Type == (int)ProductAttributes.Type.座寬 && o.Id == detail.SeatWidthAttrId);
                    if (attributes is not null)
                    {
                        detail.SeatWidthAttrName = attributes.Name;
                    }
                }

                // Stocks are matched to this detail by RecycleDetailId and ordered by PropertyNo.
                // For example, property numbers B2 and A1 come out as A1, B2.
                detail.Stocks = ltRecycleDetailStock
                    .Where(o => o.detailId == item.recycleDetail.Id)
                    .Select(o => new Admin.Models.Recycle.Output.OemDetailStock
                    {
                        StockId = o.stockId,
                        PropertyNo = o.propertyNo,
                        OrderMainId = o.orderMainId,
                        OrderDetailId = o.orderDetailId,
                        EN_Status = o.status,
                    })
                    .OrderBy(o => o.PropertyNo)
                    .ToList();

                result.Details.Add(detail);
            }

            // The final order is by ProductName, so the details do not keep the order the join
            // returned them in.
            result.Details = result.Details.OrderBy(o => o.ProductName).ToList();

            return result;
        }

        #endregion
    }
}
