/*
 * Serves the PATCH, POST and DELETE endpoints for OEM orders and recycle records and their detail
 * lines. The two PATCH endpoints load the main record and refuse changes once it is confirmed,
 * cancelled, paid or completed. They then apply the single field named by changeField inside a
 * TransactionScope and save. The recycle detail endpoints resolve either a stock or a product from
 * body.Id, depending on body.Type, and pass it to AddOrderDetailGeneric. Only the add path then
 * reprices delivery and writes the invoice address, and only when the payment type is not
 * PayAfterSale.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NPOI.HPSF;
using ZendeVio.Admin.Models.Inventory;
using ZendeVio.Admin.Models.Oem.Recycle;
using ZendeVio.Api.WebApi;
using ZendeVio.Core.Entities;
using System.Web;
using System.Transactions;
using QuestPDF.Helpers;
using ZendeVio.Admin.Models.Shipping;
using ZendeVio.Core.Models.Oem;
using ZendeVio.Admin.Models;
using ZendeVio.Admin.Models.Oem.Order.CreatePurchase;
using ZendeVio.Core.Models;

namespace ZendeVio.Admin.WebApi
{
    public partial class OemController : BaseApiController
    {
        #region Order Methods
        /// <summary>
        /// Only ShippingMarkup changes anything; None and any other changeField value just save and
        /// return Ok.
        /// </summary>
        [HttpPatch("order/{id}")]
        public async Task<IActionResult> UpdateOrderAsync([FromRoute] long id, [FromBody] ZendeVio.Admin.Models.Oem.Order.UpdateObj patchBody)
        {
            var obj = await _mainService.GetAsync(id, CT);
            if (obj == null)
                return ValidationProblem("İşlem bulunamadı.");

            // The checks run in order, confirmed, then paid, then cancelled, so the first one that
            // matches decides the returned message.
            if (obj.Confirmed)
                return ValidationProblem("İşlem onaylanmış olduğu için değiştirilemez.");
            if (obj.PaymentStatus == OemOrderPaymentStatus.Paid)
                return ValidationProblem("İşlem ödenmiş olduğu için değiştirilemez.");
            if (obj.IsCancelled)
                return ValidationProblem("İşlem iptal edilmiş olduğu için değiştirilemez.");

            // The Enabled flow option lets the ambient transaction follow the awaits below. Any
            // early return disposes the scope without Complete, so nothing in it commits.
            using var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

            switch (patchBody.changeField)
            {
                case ZendeVio.Admin.Models.Oem.Order.changeFieldEnum.ShippingMarkup:
                    // The shipping record is found by MainId equal to the order id. A missing
                    // record returns HTTP 200 with code "4004" rather than a validation problem,
                    // so callers must read the body.
                    var objUpdateShipping = await _ShippingInfoService.GetAsync(_ => _.MainId == obj.Id, CT);
                    if (objUpdateShipping == null)
                        return Ok(new { code = "4004" });
                    // A null ShippingMarkup is stored as a ratio of 0.
                    await _ShippingInfoService.UpdateCustomMarkupRatioAsync(objUpdateShipping.Id, patchBody.ShippingMarkup ?? 0, CT);
                    break;

                case ZendeVio.Admin.Models.Oem.Order.changeFieldEnum.None:
                default:
                    break;
            }

            // SaveAll must come before Complete; the scope commits pending work only when Complete
            // is reached.
            await _mainService.SaveAll(CT);
            scope.Complete();

            return Ok();
        }
        #endregion

        #region Recycle Methods
        /// <summary>
        /// This mirrors the order update, but it blocks completed records where the order update
        /// blocks paid ones.
        /// </summary>
        [HttpPatch("recycle/{id}")]
        public async Task<IActionResult> UpdateRecycleAsync([FromRoute] long id, [FromBody] ZendeVio.Admin.Models.Oem.Recycle.UpdateObj patchBody)
        {
            var obj = await _RecycleMainService.GetAsync(id, CT);
            if (obj == null)
                return ValidationProblem("İşlem bulunamadı.");

            if (obj.Confirmed)
                return ValidationProblem("İşlem onaylanmış olduğu için değiştirilemez.");
            if (obj.IsCancelled)
                return ValidationProblem("İşlem iptal edilmiş olduğu için değiştirilemez.");
            if (obj.Completed)
                return ValidationProblem("İşlem tamamlanmış olduğu için değiştirilemez.");

            using var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

            switch (patchBody.changeField)
            {
                case ZendeVio.Admin.Models.Oem.Recycle.changeFieldEnum.ShippingMarkup:
                    var objUpdateShipping = await _ShippingInfoService.GetAsync(_ => _.MainId == obj.Id, CT);
                    if (objUpdateShipping == null)
                        return Ok(new { code = "4004" });
                    await _ShippingInfoService.UpdateCustomMarkupRatioAsync(objUpdateShipping.Id, patchBody.ShippingMarkup ?? 0, CT);
                    break;

                case ZendeVio.Admin.Models.Oem.Recycle.changeFieldEnum.RecycleReason:
                    // A null reason is rejected. Any non-null value is cast as is to
                    // ERecycleReason.
                    if (patchBody.RecycleReason == null)
                        return ValidationProblem("Geçerli bir geri dönüşüm nedeni bulunamadı.");

                    obj.RecycleReason = ((ERecycleReason)patchBody.RecycleReason);
                    // Update only marks the entity; the SaveAll call after the switch persists it.
                    _RecycleMainService.Update(obj);
                    break;

                case ZendeVio.Admin.Models.Oem.Recycle.changeFieldEnum.None:
                default:
                    break;
            }

            await _RecycleMainService.SaveAll(CT);
            scope.Complete();

            return Ok();
        }
        #endregion

        #region Recycle Detail Methods
        /// <summary>
        /// Adds the detail line at seq to an open recycle record and then, for up-front payment
        /// types, recomputes delivery and the invoice address.
        /// </summary>
        [HttpPost("recycle/{id}/detail/{seq}")]
        public async Task<IActionResult> AddOrderDetailAsync([FromRoute] long id, [FromRoute] int seq, [FromBody] RecycleDetailItem body)
        {
            var objMain = await _RecycleMainService.GetWIncludeDetailsAsync(id, CT);
            if (objMain == null)
                return ValidationProblem("Sipariş bulunamadı");
            if (objMain.Confirmed || objMain.Completed || objMain.IsCancelled)
                return ValidationProblem("İşlem onaylanmış, tamamlanmış veya iptal edilmiş olduğu için değiştirilemez.");

            // Only StockRecycle looks up a stock; every other Type value is resolved as a product,
            // so exactly one of objStock and objProduct is queried.
            bool isStockMethod = body.Type == (int)ERecycleDetailType.StockRecycle;
            var objStock = isStockMethod ? (await _StockService.GetWIncludeStocksAsync(body?.Id ?? 0, CT)) : null;
            var objProduct = isStockMethod ? null : (await _ProductService.GetWIncludeAndIncludeInDelvTypesAsync(body?.Id ?? 0, CT));

            // The final false marks this as an add; the update endpoint passes true.
            await AddOrderDetailGeneric(objMain, objStock, objProduct, body, seq, isStockMethod, false);

            // The PayAfterSale type skips repricing and the address step entirely.
            if (objMain.PaymentType != ERecyclePaymentType.PayAfterSale)
            {
                // The existing detail lines plus the new line make up the item list for the
                // delivery calculation. The new line is tagged seq -1.
                var recycleItems = objMain.Details ?? new();
                if (isStockMethod && objStock != null)
                {
                    // Cancelled stock quantities for this record and seq are subtracted. For
                    // example, a body quantity of 10 with cancelled rows of 3 and 2 gives a
                    // lastQuantity of 5.
                    var cancelledQuantity = _RecycleDetailStockService.GetWhere(_ => _.RecycleMainId == objMain.Id && _.DetailSeq == seq && _.IsCancelled).Sum(_ => _.Quantity);
                    var lastQuantity = body.Quantity - cancelledQuantity;

                    // The price is the VAT-included unit price from
                    // CalculateRecyclePriceVatIncluded with quantity 1, falling back to 0 when it
                    // is null.
                    recycleItems.Add(new()
                    {
                        id = id,
                        seq = -1,
                        code = objStock.Product.ProductCode,
                        name = objStock.Product.FullName,
                        quantity = lastQuantity,
                        price = objStock.CalculateRecyclePriceVatIncluded(1, objMain) ?? 0
                    });
                }
                else if (objProduct != null)
                    recycleItems.Add(new() { id = id, seq = -1, code = objProduct.ProductCode, name = objProduct.FullName, quantity = body.Quantity ?? 0, price = objProduct.CalculateServicePriceVatIncluded(1, objMain) ?? 0 });

                // The delivery service is the row for this record with DetailSeq -1. It is
                // resolved from the request's service provider rather than an injected field.
                var delvService = await HttpContext.RequestServices.GetRequiredService<DealerServiceTypeService>().GetWhereAndInclude(_ => _.MainId == objMain.Id && _.DetailSeq == -1, CT);
                // All three prices stay 0 when there is no delivery service or shipping info, when
                // the shipment is a pickup, or when it has no destination address.
                var delvPrice = new ZendeVio.Core.Models.Oem.DeliveryObj() { revisedBuyPrice = 0, revisedBuyPriceVatIncluded = 0, sellAmountVatIncluded = 0 };
                if (delvService != null && objMain.ShippingInfo != null && !objMain.ShippingInfo.isPickup && objMain.ShippingInfo.toAddressId != null)
                {
                    // The item list, including the line just added, drives the delivery price for
                    // the destination address and the record's ToType.
                    delvPrice = await _mainService.CalculateDeliveryPrices(delvService, objMain.ToType, objMain.ShippingInfo.toAddressId.Value, recycleItems, CT);
                }

                // The shipping entry is written with the computed prices, or with the zero
                // defaults, and passes a null long as the last argument.
                await AddOrderShippingAsync(objMain, delvPrice, (long?)null);

                // One address row per recycle record is keyed by the Recycle user type and the
                // record id. Title and DealerId are set only when the row is first created.
                var objAddress = await _OemAddressService.GetAsync(_ => _.UserType == EOemOrderObjType.Recycle && _.UserTypeFk == id, CT);
                if (objAddress == null)
                    objAddress = new OemOrderAddress()
                    {
                        UserType = EOemOrderObjType.Recycle,
                        UserTypeFk = id,
                        DealerId = objMain.DealerId,
                        Title = objMain.PaymentAccount?.Title ?? ""
                    };
                // The remaining fields are overwritten on every add from PaymentAccount. A missing
                // account yields empty strings, zero ratios and days, and null ids.
                objAddress.TaxNo = objMain.PaymentAccount?.TaxNo ?? "";
                objAddress.TaxAuthority = objMain.PaymentAccount?.TaxAuthority ?? "";
                objAddress.ApplyOverdue = true;
                objAddress.CalculateOverdueDateOnPaidDate = true;
                objAddress.OverdueRatio = objMain.PaymentAccount?.OverdueRatio ?? 0;
                objAddress.OverdueDays = objMain.PaymentAccount?.OverdueDays ?? 0;
                objAddress.InvoiceCountryId = objMain.PaymentAccount?.InvoiceCountryId;
                objAddress.InvoiceCityId = objMain.PaymentAccount?.InvoiceCityId;
                objAddress.InvoiceStateId = objMain.PaymentAccount?.InvoiceStateId;
                objAddress.InvoiceAddress = objMain.PaymentAccount?.InvoiceAddress ?? "";
                // The delivery location fields are filled with the same values as the invoice
                // fields.
                objAddress.CountryId = objMain.PaymentAccount?.InvoiceCountryId;
                objAddress.CityId = objMain.PaymentAccount?.InvoiceCityId;
                objAddress.StateId = objMain.PaymentAccount?.InvoiceStateId;
                objAddress.Address = objMain.PaymentAccount?.InvoiceAddress ?? "";

                // The row is either inserted or updated depending on whether it was found; true is
                // passed as the second argument.
                await _OemAddressService.PrepareAndAddOrUpdate(objAddress, true, CT);
            }

            // Unlike the PATCH endpoints above, this path saves without a TransactionScope.
            await _RecycleMainService.SaveAll(CT);

            return Ok();
        }


        /// <summary>
        /// This uses the same guards and the same stock or product resolution as the add endpoint,
        /// but it passes true and does no repricing or address update.
        /// </summary>
        [HttpPatch("recycle/{id}/detail/{seq}")]
        public async Task<IActionResult> UpdateRecycleDetailAsync([FromRoute] long id, [FromRoute] int seq, [FromBody] RecycleDetailItem body)
        {
            var objMain = await _RecycleMainService.GetWIncludeDetailsAsync(id, CT);
            if (objMain == null)
                return ValidationProblem("İşlem bilgileri hatalı.");
            if (objMain.Confirmed || objMain.Completed || objMain.IsCancelled)
                return ValidationProblem("İşlem onaylanmış, tamamlanmış veya geçerli değil.");

            // As in the add endpoint, any Type other than StockRecycle is treated as a product.
            bool isStockMethod = body.Type == (int)ERecycleDetailType.StockRecycle;
            var objStock = isStockMethod ? (await _StockService.GetWIncludeStocksAsync(body?.Id ?? 0, CT)) : null;
            var objProduct = isStockMethod ? null : (await _ProductService.GetWIncludeAndIncludeInDelvTypesAsync(body?.Id ?? 0, CT));

            await AddOrderDetailGeneric(objMain, objStock, objProduct, body, seq, isStockMethod, true);

            await _RecycleMainService.SaveAll(CT);

            return Ok();
        }


        /// <summary>
        /// Deletion is handed entirely to DeleteDetailGeneric. No result from it is checked, so Ok
        /// follows whenever the call completes without throwing.
        /// </summary>
        [HttpDelete("recycle/{id}/detail/{seq}")]
        public async Task<IActionResult> DeleteRecycleDetailAsync([FromRoute] long id, [FromRoute] int seq)
        {
            await DeleteDetailGeneric(id, seq);
            return Ok();
        }
        #endregion

    }

}
