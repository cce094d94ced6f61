/*
 * Serves admin HTTP endpoints for an order's individual lines and for the receipts, contracts and
 * payment records attached to an order. A main rental line can have sub-lines in the same order
 * that carry its ProductId in ParentProductId. Reading, editing, re-dating and deleting a line
 * handle that sub-line set together with the main line. Editing, deleting and re-dating a line
 * each end by calling the freight service over the whole main order. Rows are soft-deleted through
 * MarkDelete calls, lookups skip rows that have a DeleteDatetime, and most endpoints resolve the
 * main order through CheckAndGetOrderMain before reading or writing.
 */
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http.Extensions;

using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Services;
using ZendeVio.Core.Interfaces;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Helpers;
using ZendeVio.Admin.Filters;

using System.Threading.Tasks;
using System.Collections.Generic;
using System;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using static ZendeVio.Core.Helpers.ProductHelper.StockUtil;
using static ZendeVio.Core.Enums.Stock;
using static ZendeVio.Core.Models.Order;
using static ZendeVio.Core.Enums.ProductRelation;
using static ZendeVio.Core.Enums.ProductAttributes;
using static ZendeVio.Admin.Models.OrderDetail.Output;
using static ZendeVio.Admin.Models.OrderDetail.Input;
using TransformTo = ZendeVio.Core.Models.OrderDetail.TransformTo;
using ZendeVio.Core.Constants;
using System.Transactions;
using static ZendeVio.Admin.Models.OrderPaymentRecord.Output;
using static ZendeVio.Admin.Models.OrderPaymentRecord.Input;
using OrderDetail = ZendeVio.Core.Entities.OrderDetail;


namespace ZendeVio.Admin.WebApi;

public partial class OrderController : BaseApiController
{
    [AdminAuthorizeFilter(Auth.Code.訂單_訂單管理, Auth.Code.訂單_訂單管理)]
    [HttpGet]
    public async Task<object> GetDetail([FromQuery] long id)
    {
        // A missing line makes this method return null, which ASP.NET Core sends as a 204 No
        // Content response rather than an error; the other lookups in this controller throw
        // NotFound instead.
        var detailObj = await _orderService.CheckAndGetOrderDetail(id);
        if (detailObj is not null)
        {
            var mainObj = await _orderService.CheckAndGetOrderMain(detailObj.OrderId);
            // When no main order comes back, the store id falls back to -1, and that value is then
            // passed on as the store when product relations are read.
            var storeId = mainObj?.OwnerStoreId ?? -1L;
            var output = new DetailItem();
            // The line's stored fields are copied onto a new DetailItem, and the names and
            // relation lists below are filled in on top of that copy.
            output = ConvertHelper.Reflection<DetailItem, OrderDetail>(output, detailObj);

            // 座位寬度
            var seatWidthAttrId = output.SeatWidthAttrId;
            // Only a positive attribute id is looked up. The attribute must also be of the
            // seat-width type, so an id that points to another attribute type leaves
            // SeatWidthAttrName unset.
            if (seatWidthAttrId > 0)
            {
                var attrsObjs = await _productService.GetProductAttributes();
                var attrsObj = attrsObjs.FirstOrDefault(o => o.EN_Type == (int)ZendeVio.Core.Enums.ProductAttributes.Type.座寬 && o.Id == seatWidthAttrId);
                if (attrsObj != null)
                {
                    output.SeatWidthAttrName = attrsObj.Name;
                }
            }

            output.CreatorName = await _adminService.GetMemberName(detailObj.CreatorId);
            output.ModifierName = await _adminService.GetMemberName(detailObj.ModifierId);

            // 其他作業 + 延長使用
            // 處理輪椅附加

            var ltSubDetails = await _orderDetailRepo.ReadOnly().Where(r =>
                    r.DeleteDatetime == null
                    && r.OrderId == detailObj.OrderId
                    && r.ParentProductId == detailObj.ProductId
                ).ToListAsync();

            // The sub-lines read above are the live rows of the same order whose ParentProductId
            // equals this line's ProductId. They are read without tracking and go to the stock
            // helper below as ltOrderDetailAll, next to the relations loaded here for the order's
            // store.
            var ltRelationAll = await _productService.GetProductRelationList(detailObj.ProductId, storeId);
            // The ids to load are the main product plus every related product, with duplicates
            // removed. For example, main product 10 with relations for 11, 12 and 11 again gives
            // [10, 11, 12].
            var productMainIds = new List<long> { detailObj.ProductId };

            if (ltRelationAll != null)
            {
                productMainIds.AddRange(ltRelationAll.Select(o => o.ProductId).ToList());
                productMainIds = productMainIds.Distinct().ToList();
            }

            var ltProductAll = await _productService.GetList(productMainIds, -1, (ZendeVio.Core.Enums.Product.Status?)null);
            // Stock is fetched for the same id set, but only in the rentable status.
            var ltStockAll = await _stockService.GetStocks(productMainIds, ZendeVio.Core.Enums.Stock.Status.可租用, -1);
            long wheelchairCateId = await _sysConfigService.GetCateId_Wheelchair();
            var ltSeatWidthAttrAll = await _productService.GetltAttributes(ZendeVio.Core.Enums.ProductAttributes.Type.座寬);


            // Without any product row, or without one matching this line's ProductId, the relation
            // and seat-width lists stay unset while the rest of the item is still returned.
            if (ltProductAll != null && ltProductAll.Count > 0)
            {
                var dir = ltProductAll.Where(o => o.Id == output.ProductId).FirstOrDefault();
                if (dir != null)
                {
                    // The helper receives this line, its sub-lines, the relations, stock and
                    // seat-width attributes gathered above, and the wheelchair category id;
                    // ltReservedDetailAll is passed as null.
                    var dto = new ProductHelper.StockUtil.Item
                    {
                        MainProductId = dir.Id,
                        ProductType = dir.EN_ProductType,
                        ltRelationAll = ltRelationAll,
                        ltStockAll = ltStockAll,
                        ltReservedDetailAll = null,
                        mainDetailItem = detailObj,
                        ltOrderDetailAll = ltSubDetails,
                        CategoryId = dir.CategoryId,
                        WheelchairCateId = wheelchairCateId,
                        ltSeatWidthAttrAll = ltSeatWidthAttrAll
                    };

                    // 租品必要
                    output.ltRelationsGifts = dto.GetltRelationItems(RelationType.贈品); // 贈品
                    output.ltRelationsSupplies = dto.GetltRelationItems(RelationType.耗材); // 耗材
                    output.ltRelationsAdditions = dto.GetltRelationItems(RelationType.加購); // 延長使用
                    output.ltRelationsBundles = dto.GetltRelationItems(RelationType.組合品); // 主要配件
                    // Seat-width options come from the same helper and are built from the
                    // seat-width attribute list loaded above.
                    output.ltSeatWidthAttrs = dto.GetltSeatWidthAttrs();
                }
            }


            return output;
        }
        return null;
    }
    [AdminAuthorizeFilter(Auth.Code.訂單_訂單管理, Auth.Code.訂單_訂單管理)]
    [HttpPost]
    public async Task<IActionResult> CreateDetail([FromBody] Core.Models.OrderDetail.Input.Create postBody)
    {
        // All checks and writes for a new line happen in the order service; this endpoint only
        // passes on the body and the acting admin id.
        await _orderService.CreateDetail(postBody, _admin.Id);
        return Ok();
    }
    [AdminAuthorizeFilter(Auth.Code.訂單_訂單管理)]
    [HttpPatch]
    public async Task<IActionResult> UpdateDetail([FromBody] ZendeVio.Admin.Models.OrderDetail.Input.Update patchBody)
    {
        // Deleted lines are excluded from the lookup, so patching a soft-deleted line throws
        // NotFound.
        var detailObj = await _orderDetailRepo.FirstOrDefaultAsync(r =>
                r.Id == patchBody.Id
                && r.DeleteDatetime == null
        ) ?? throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

        var mainObj = await _orderService.CheckAndGetOrderMain(detailObj.OrderId);
        // If no main order comes back, nothing is written and the response is still 200 OK.
        if (mainObj is not null)
        {
            var userObj = await _userService.GetOne(mainObj.UserId) ?? throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            // Both the customer and the product named in the patch must exist. The product is read
            // for the order's store and supplies the code, name, cover image and freight type
            // copied below.
            var orderProductObj = await _productService.GetOne(patchBody.ProductId, mainObj.OwnerStoreId, true) ?? throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            var oldProductId = detailObj.ProductId;
            detailObj = ConvertHelper.Reflection<OrderDetail, ZendeVio.Admin.Models.OrderDetail.Input.Update>(detailObj, patchBody);
            // Marks this row as a main line. Sub-lines carry their main line's ProductId in
            // ParentProductId, and -1 is the value this controller writes for a main line.
            detailObj.ParentProductId = -1;
            detailObj.ProductCode = orderProductObj.ProductCode;
            detailObj.ProductName = orderProductObj.Name;
            detailObj.CoverImage = orderProductObj.CoverImage;
            detailObj.FreightTypeId = orderProductObj.FreightTypeId;
            // The deposit refund and both freight amounts are zeroed here. The freight service
            // call at the end runs over the whole order after this line and its sub-lines have
            // been rewritten.
            detailObj.DepositRefund = 0;
            detailObj.DeliveryFreightage = 0;
            detailObj.TakebackFreightage = 0;

            // Referral-channel customers get a cost of 10% of the unit price, rounded away from
            // zero. For example, a unit price of 1205 gives 120.5, which becomes 121.
            if (userObj.Type == (int)ZendeVio.Core.Enums.User.Type.通路轉介)
            {
                detailObj.Cost = (int)Math.Round(detailObj.UnitPrice * 0.1, MidpointRounding.AwayFromZero);
            }

            // The main line is saved before its sub-lines are replaced.
            await _orderDetailRepo.UpdateAsync(detailObj, _admin.Id);

            // Sub-lines are found by the old ProductId, read before the patch was copied onto
            // detailObj. If the patch changes ProductId, accessories attached under the
            // previous product are still matched here.
            var ltSubDetails = await _orderDetailRepo.Where(r =>
                    r.OrderId == detailObj.OrderId
                    && r.ParentProductId == oldProductId
                    && r.DeleteDatetime == null
                ).ToListAsync();

            if (ltSubDetails is not null)
            {
                // Every existing sub-line is soft-deleted, whatever the patch keeps; the sub-lines
                // that are wanted are recreated below from the patch lists.
                await _orderDetailRepo.MarkDeleteRangeAsync(ltSubDetails, _admin.Id);
            }

            long wheelchairCateId = await _sysConfigService.GetCateId_Wheelchair();
            // Relations are loaded for the patched ProductId, so the rebuilt sub-lines follow the
            // new product, not the old one.
            var ltRelationsAll = await _productService.GetProductRelationList(patchBody.ProductId, mainObj.OwnerStoreId);
            // The builder receives the order, the updated main line, the wheelchair category id,
            // all relations and the four lists selected in the patch, and returns the sub-lines to
            // add.
            var haveToAddDetails = new TransformTo.Create()
            {
                OrderMainObj = mainObj,
                MainOrderDetailObj = detailObj,
                WheelchairCateId = wheelchairCateId,
                ltRelationsAll = ltRelationsAll,
                ltRelationsGifts = patchBody.ltRelationsGifts,
                ltRelationsBundles = patchBody.ltRelationsBundles,
                ltRelationsSupplies = patchBody.ltRelationsSupplies,
                ltRelationsAdditions = patchBody.ltRelationsAdditions,
            }.GetRelationOrderDetails();



            if (haveToAddDetails is not null)
            {
                await _orderDetailRepo.AddRangeAsync(haveToAddDetails, _admin.Id);
            }

            // Runs last, so freight is worked out over the final set of lines.
            await _freightService.UpdateOrderDetailsFreightage(mainObj, _admin.Id);
        }

        return Ok();
    }
    [AdminAuthorizeFilter(Auth.Code.訂單_訂單管理, Auth.Code.訂單_訂單管理)]
    [HttpDelete]
    public async Task<IActionResult> DeleteDetail([FromQuery] long id)
    {
        // Only a live line can be deleted, so a second delete of the same id throws NotFound.
        var detailObj = await _orderDetailRepo.FirstOrDefaultAsync(r =>
                r.Id == id
                && r.DeleteDatetime == null
        ) ?? throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

        var mainObj = await _orderService.CheckAndGetOrderMain(detailObj.OrderId);
        if (mainObj is not null)
        {
            // Sub-lines are found through the main line's ProductId before the main line itself is
            // marked deleted, and they are soft-deleted along with it.
            var ltSubDetails = await _orderDetailRepo.Where(r =>
                    r.OrderId == detailObj.OrderId
                    && r.ParentProductId == detailObj.ProductId
                    && r.DeleteDatetime == null
                ).ToListAsync();

            if (ltSubDetails is not null)
            {
                await _orderDetailRepo.MarkDeleteRangeAsync(ltSubDetails, _admin.Id);
            }

            await _orderDetailRepo.MarkDeleteAsync(detailObj, _admin.Id);
            // Freight is recomputed after both deletes, so it sees the order without this line.
            await _freightService.UpdateOrderDetailsFreightage(mainObj, _admin.Id);
        }

        return Ok();
    }
    [AdminAuthorizeFilter(Auth.Code.訂單_訂單管理, Auth.Code.訂單_訂單管理)]
    [HttpPatch]
    public async Task<IActionResult> UpdateDetailDate([FromBody] ZendeVio.Admin.Models.OrderDetail.Input.Update patchBody)
    {
        var detailObj = await _orderDetailRepo.FirstOrDefaultAsync(r =>
                r.Id == patchBody.Id
                && r.DeleteDatetime == null
        ) ?? throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

        var mainObj = await _orderService.CheckAndGetOrderMain(detailObj.OrderId);
        if (mainObj is not null)
        {
            // The product in the patch must exist for the order's store; otherwise NotFound is
            // thrown before any date changes.
            var orderProductObj = await _productService.GetOne(patchBody.ProductId, mainObj.OwnerStoreId, true) ?? throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            // 主租品
            detailObj.StartDate = patchBody.StartDate;
            // Only StartDate and EndDate are taken from the patch; the other fields in the body
            // are not applied to the line.
            detailObj.EndDate = patchBody.EndDate;

            await _orderDetailRepo.UpdateAsync(detailObj, _admin.Id);


            // 配件
            var ltSubDetails = await _orderDetailRepo.Where(r =>
                    r.OrderId == detailObj.OrderId
                    && r.ParentProductId == detailObj.ProductId
                    && r.DeleteDatetime == null
                ).ToListAsync();

            if (ltSubDetails is not null)
            {
                // Each sub-line gets the same dates as its main line, so its accessories cover the
                // same rental period.
                foreach (var d in ltSubDetails)
                {
                    d.StartDate = patchBody.StartDate;
                    d.EndDate = patchBody.EndDate;
                }

                await _orderDetailRepo.UpdateRangeAsync(ltSubDetails, _admin.Id);
            }

            // Freight is recomputed after the new dates are saved on all rows.
            await _freightService.UpdateOrderDetailsFreightage(mainObj, _admin.Id);
        }

        return Ok();
    }


    [AdminAuthorizeFilter(Auth.Code.訂單_訂單管理)]
    [HttpGet]
    public async Task<object> GetReceiptList([FromQuery] long orderId)
    {
        // The returned order is not used; the call runs only for its effect before the receipts
        // are read.
        await _orderService.CheckAndGetOrderMain(orderId);
        var ltData = await _orderService.GetOrderReceipts(orderId);
        return ltData;
    }

    [AdminAuthorizeFilter(Auth.Code.訂單_訂單管理)]
    [HttpGet]
    public async Task<object> GetPaymentRecordList([FromQuery] long orderId)
    {
        await _orderService.CheckAndGetOrderMain(orderId);
        var ltData = await _orderService.GetOrderPaymentRecords(orderId);
        return ltData;
    }

    [AdminAuthorizeFilter(Auth.Code.訂單_訂單管理)]
    [HttpGet]
    public async Task<object> GetContractList([FromQuery] long orderId)
    {
        await _orderService.CheckAndGetOrderMain(orderId);
        var ltData = await _orderService.GetOrderContracts(orderId);
        return ltData;
    }

    [AdminAuthorizeFilter(Auth.Code.訂單_訂單管理)]
    [HttpPost]
    public async Task<object> UploadImage()
    {
        // orderId and type come from form fields. The order is checked only for the contract and
        // receipt types, and for those types long.Parse throws on a non-numeric orderId.
        var orderId = Request.Form["orderId"].ToString();
        var type = Request.Form["type"].ToString();
        if (type == "contract" || type == "receipt")
        {
            await _orderService.CheckAndGetOrderMain(long.Parse(orderId));
        }
        var filename = "";
        // Only the first uploaded file is handled, and a request with no file throws here.
        var f = Request.Form.Files[0];

        // A PDF is stored as a plain file, while any other content type goes through the image
        // upload path.
        if (f.ContentType == "application/pdf")
        {
            filename = (string)await FileHelper._UploadFile(Request, _uploadDirectory);
        }
        else
        {
            filename = (string)FileHelper._UploadImage(null, null, 90, Request, _uploadDirectory);
        }

        // For a type other than contract or receipt, the file is still stored and its name
        // returned, but no record is added.
        if (type == "contract")
        {
            var newOrderContract = new OrderContract()
            {
                OrderId = long.Parse(orderId),
                ImgSrc = filename
            };

            await _orderContractRepo.AddAsync(newOrderContract, _admin.Id);
        }
        else if (type == "receipt")
        {
            var newOrderReceipt = new OrderReceipt()
            {
                OrderId = long.Parse(orderId),
                ImgSrc = filename
            };

            await _orderReceiptRepo.AddAsync(newOrderReceipt, _admin.Id);
        }

        // The stored file name is returned to the caller.
        return filename;
    }

    [AdminAuthorizeFilter(Auth.Code.訂單_訂單管理)]
    [HttpDelete]
    public async Task<IActionResult> DeleteReceipt([FromQuery] long id)
    {
        // Receipts are soft-deleted and the lookup skips deleted rows, so a repeated delete throws
        // NotFound. The parent order is resolved before the row is marked.
        var entity = await _orderReceiptRepo.FirstOrDefaultAsync(r =>
                r.Id == id
                && r.DeleteDatetime == null
        ) ?? throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

        await _orderService.CheckAndGetOrderMain(entity.OrderId);

        await _orderReceiptRepo.MarkDeleteAsync(entity, _admin.Id);
        return Ok();
    }

    [AdminAuthorizeFilter(Auth.Code.訂單_訂單管理)]
    [HttpDelete]
    public async Task<IActionResult> DeleteContract([FromQuery] long id)
    {
        // Works the same way as DeleteReceipt, but against the contract records.
        var entity = await _orderContractRepo.FirstOrDefaultAsync(r =>
                r.Id == id
                && r.DeleteDatetime == null
        ) ?? throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

        await _orderService.CheckAndGetOrderMain(entity.OrderId);

        await _orderContractRepo.MarkDeleteAsync(entity, _admin.Id);
        return Ok();
    }

    [AdminAuthorizeFilter(Auth.Code.訂單_訂單管理)]
    [HttpGet]
    public async Task<object> GetPaymentRecord([FromQuery] long id)
    {
        var entity = await _orderPaymentRecordRepo.FirstOrDefaultAsync(r =>
                r.Id == id
                && r.DeleteDatetime == null
        ) ?? throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

        await _orderService.CheckAndGetOrderMain(entity.OrderId);

        // The stored record is copied into the output model, and the creator and modifier ids are
        // then turned into display names.
        var output = ConvertHelper.Reflection<OrderPaymentRecord, ZendeVio.Admin.Models.OrderPaymentRecord.Output.Item>(entity);
        output.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
        output.ModifierName = await _adminService.GetMemberName(entity.ModifierId);
        return output;
    }

    [AdminAuthorizeFilter(Auth.Code.訂單_訂單管理)]
    [HttpPost]
    public async Task<IActionResult> CreatePaymentRecord([FromBody] ZendeVio.Admin.Models.OrderPaymentRecord.Input.Create postBody)
    {
        // The order is resolved first, so nothing is added until that lookup returns; the new
        // record's fields are then copied from the body.
        var mainObj = await _orderService.CheckAndGetOrderMain(postBody.OrderId);
        var newEntity = new OrderPaymentRecord();
        newEntity = ConvertHelper.Reflection(newEntity, postBody);

        await _orderPaymentRecordRepo.AddAsync(newEntity, _admin.Id);
        return Ok();
    }

    [AdminAuthorizeFilter(Auth.Code.訂單_訂單管理)]
    [HttpPatch]
    public async Task<IActionResult> UpdatePaymentRecord([FromBody] ZendeVio.Admin.Models.OrderPaymentRecord.Input.Update patchBody)
    {
        var obj = await _orderPaymentRecordRepo.FirstOrDefaultAsync(r =>
                r.Id == patchBody.Id
                && r.DeleteDatetime == null
        ) ?? throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

        // The order check uses the stored record's OrderId, read before the patch is copied onto
        // the record.
        await _orderService.CheckAndGetOrderMain(obj.OrderId);

        obj = ConvertHelper.Reflection(obj, patchBody);
        await _orderPaymentRecordRepo.UpdateAsync(obj, _admin.Id);
        return Ok();
    }
}
