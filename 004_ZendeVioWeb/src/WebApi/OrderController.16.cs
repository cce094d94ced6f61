/*
 * Builds the renewal view of one order for the signed-in user and returns null when no user is
 * resolved. The order comes from GetOrderListWithType, and its header, delivery address and
 * invoice are copied into a RenewOrder.Main. Only main lines that are not excluded by return
 * status and whose product is recoverable become renewal details, each with proposed renewal dates
 * and its gifts, bundles and supplies. One more query loads the child lines of the kept details,
 * and their property-numbered stock rows are attached to each parent as AttachedItems.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel.DataAnnotations;
using ZendeVio.Bo;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Enums.Address;
using ZendeVio.Core.Enums.Invoice;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Swashbuckle.AspNetCore.Annotations;
using ZendeVio.Core.Models;
using Microsoft.AspNetCore.Hosting;
using Velvevio;
using ZendeVio.Core.Models.OA;
using ZendeVio.Core.Entities;
using NPOI.SS.Formula.Functions;
using Microsoft.AspNetCore.Http.Features;
using ZendeVio.Core.Models.Delivery;
using ZendeVio.Core.Models.AA;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using ZendeVio.Core.Models.OrderAddress;
using ZendeVio.Infrastructure.Su;
using System.Collections.Generic;
using ZendeVio.Core.Enums.OrderPayment.OrderPayment;
using ZendeVio.Web.Main;
using System.Net;
using static System.Net.WebRequestMethods;
using Microsoft.AspNetCore.StaticFiles;
using ZendeVio.Core.Enums.Order;
using ZendeVio.Core.Enums.OrderDetail;
using ZendeVio.Core.Enums.OrderLog;
using Microsoft.Extensions.ObjectPool;
using System.Net.Http;
using NPOI.OpenXmlFormats.Dml;
using NPOI.OpenXmlFormats;
using Newtonsoft.Json.Linq;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models.OrderDetail;
using System.Security.Policy;
using ZendeVio.Core.Entities.StoreEntityCore;
using ZendeVio.Core.Enums.OrderCommission;
using ZendeVio.Core.Enums.TransportOrder;
using ZendeVio.Web.Models.RenewOrder;
using ZendeVio.Core.Enums.Product;
using ZendeVio.Core.Enums.OrderStock;
using ZendeVio.Core.Entities.PropertyEntityCore;
using ZendeVio.Core.Enums.OrderRefund;
using Microsoft.AspNetCore.Http;
using ZendeVio.Core.Models.PersonSupplier;
using ZendeVio.Core.Models.PropertyNo;
using NPOI.SS.Formula;
using Microsoft.Extensions.Hosting;
using static ZendeVio.Web.Main.Main;
using ZendeVio.Core.Models.Invoice;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Enums.OrderDepreciation;
using ZendeVio.Web.Models.OrderChange;
using ZendeVio.Core.Enums.ProductAssemble;
using ZendeVio.Core.Enums.PersonSupplier;
using ZendeVio.Core.Enums.ProductAttributes;
using ZendeVio.Web.Helpers;
using System.Linq.Expressions;

namespace ZendeVio.Web.WebApi
{
    public partial class OrderController : BaseApiController
    {
        /// <summary>
        /// 續租訂單明細
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="listType"></param>
        /// <returns></returns>
        /// <response code="200">
        /// Rows:[
        /// { Id:Long, 
        /// BrandName:String(品牌名稱),  
        /// ProductName:String(商品名稱), 
        /// ProductCode:String(商品代號),
        /// ParentOrderDetailCode:String(主商品編號, 有數來寶得才會有同級線),
        /// ParentOrderDetailId:Long(主商品編號Id, 用來抓同級主商品租約結束日用),
        /// ProductImgPath:String(商品縮圖路徑),
        /// SaleCategoryName:String(銷售類別名稱:一般品/無償用/租賃品),
        /// EN_Return:Int(主商品回收狀態, 0:未歸還 1:已歸還),
        /// EN_BuyType:Int(0:一般品 1:無償用 2:租賃品),
        /// EN_RenewStatus:InT(續租狀態, 0:未續租 1:續租未回覆 2:續租已回覆)
        /// EN_Recovery:Int(0:不可回收 1:可回收), 
        /// ltGifts:[...(贈品, Exp和主商品一樣)], 
        /// ltBundles:[{ ...(配件, Exp和主商品一樣)}], 
        /// ltSupplies:[{ ...(耗材, Exp和主商品一樣)}], 
        /// ltProperties:[{...(財產編號)}], 
        /// SeatWidthAttrId:Long?, (座寬/坐寬屬性Id)
        /// SeatWidthAttrName:String?, (座寬/坐寬屬性名稱)
        /// ltStocks:[{...(進貨單)}],
        /// CategoryCK_RC:Bool(是否為輪椅類商品) 
        /// }]
        /// Details:{ Id:Long, OrderId:Long, CarrierCode:String, ProductName:String, ProductCode:String,
        /// ProductId:Long, Quantity:Int, PeriodNumber:Int, EN_PeriodType:Int, StartDate:Datetime, EndDate:Datetime, 
        /// ApplyDate:Datetime, ApproveDate:Datetime, MonthlyRent:Int(月租), BillableRent:Int(計租金額), EN_Return:Int,
        /// SubPrice:Int(金額), SType:Int(訂單類型), TaxType:Int, EN_BuyType:Int,PrepareStatus:Int, ReceiveStatus:Int,
        /// FinishStatus:Int, MAC:String, BuyDate:Date, MonthlyDepreciation:Int(會計不折舊月數),
        /// PropertyNoTrashDate:Date(財產編號轉到廢財日),
        /// FreeTrialStartDate:DateTime(試用開始日期), EndDatetime:DateTime(試用結束日期), CancelReasonMsg:String(試用未續租原因), 
        /// EN_RenewStatus:Int(續租狀態, 0:未續租 1:續租未回覆 2:續租已回覆), ltGifts:[ ... ], 
        /// ltBundles:[...], ltSupplies:[...], EN_Recovery:Int(決定是否顯示財產編號入口),
        /// ltProperties:[{ PropertyNoId:Long, PropertyNoNumber:String }]
        /// }]
        /// Delivery:{ Id:Long, ContactName:String, Tel:String, ZipCode:String, Address:String }
        /// Invoice:{ Id:Long, EN_Type:Int, Title:String, No:String(統編), Addr:String, StoreName:String, StoreAddr:String }
        /// LastlyEndDate: DateTime? (最後結束時間, val = Max(EndDate))
        /// ApplyDate: DateTime? (申請時間, val = Today)
        /// }
        /// </response>
        [HttpGet]
        [SwaggerOperation(Summary = @"續租訂單明細 [or07]")]
        [SwaggerResponse(200, type: typeof(Models.RenewOrder.Main))]
        [MyAuthrize]
        [AppAuthrize]
        public async Task<object> GetRenewOrder([Required] long orderId, [Required] string listType)
        {
            // Log marker pairs with the End marker written just before the result is returned; a
            // thrown exception leaves the End marker unwritten.
            Debug.AppendLog("========================== GetRenewOrder Start ==========================");
            // A null user skips all work and the method returns null rather than throwing.
            var user = await CheckAndGetUser();
            if (user != null)
            {
                // Enum.Parse accepts a member name or a numeric string and throws for an
                // unrecognised value, so a bad listType fails here before any order lookup.
                var listTypeEnum = (ZendeVio.Core.Enums.Order.ListType)Enum.Parse(typeof(ZendeVio.Core.Enums.Order.ListType), listType.ToString());
                // The order is read through the same list query used for order listings; a null or
                // empty result becomes a NotFound API error.
                var details = await GetOrderListWithType(listTypeEnum, orderId);
                if (details == null || details.Count() == 0)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                }
                // Only the first returned row is used as the order being renewed.
                var orderObj = details.First();
                // Product ids from every main line and from its gifts, bundles, supplies and
                // additions are gathered so that one product query can serve all later lookups;
                // duplicates are kept as they are.
                List<long> ids = new List<long>();
                if (orderObj.Details.List != null)
                {
                    ids = orderObj.Details.List.Select(r => r.ProductId).ToList();
                    foreach (var p in orderObj.Details.List)
                    {
                        if (p.ltGifts != null)
                        {
                            ids.AddRange(p.ltGifts.Select(r => r.ProductId));
                        }
                        if (p.ltBundles != null)
                        {
                            ids.AddRange(p.ltBundles.Select(r => r.ProductId));
                        }
                        if (p.ltSupplies != null)
                        {
                            ids.AddRange(p.ltSupplies.Select(r => r.ProductId));

                        }
                        if (p.ltAdditions != null)
                        {
                            ids.AddRange(p.ltAdditions.Select(r => r.ProductId));
                        }
                    }
                }
                // Products are loaded for the user's store, and every later product match against
                // item.ProductId uses only this list.
                var productList = await _productService.GetList(ids, user.StoreId);
                // All product attributes are loaded once and searched in memory for each line's
                // seat-width name.
                var productattrs = await _productService.GetProductAttributes();
                var headRes = new Models.RenewOrder.Main();
                headRes.Reflection(orderObj);
                // Address type _0 selects which of the order's addresses is shown as the delivery
                // address.
                headRes.Delivery = await _orderService.GetDeliveryObj(orderObj.Id, OrderAddress_Type._0);
                headRes.Invoice = await _orderService.GetInvoiceObj(orderObj.Id);
                headRes.Details = new List<Models.RenewOrder.Detail>();
                // If either list is null, Details stays empty and LastlyEndDate and ApplyDate are
                // left unset.
                if (productList != null && orderObj.Details.List != null)
                {
                    // Max over nullable dates ignores lines without an EndDate and yields null
                    // when none has one.
                    headRes.LastlyEndDate = orderObj.Details.List.Where(r => r.EndDate != null).Max(r => r.EndDate);
                    headRes.ApplyDate = DateTime.Today;
                    // Lines in any of the four listed return statuses are left out. The rest are
                    // ordered by start date, then end date, then parent code, so a main line and
                    // its companions sharing dates stay grouped.
                    foreach (var item in orderObj.Details.List.Where(r => r.EN_Return != (int)Order_Detail.EN_Return._0未歸還 && r.EN_Return != (int)Order_Detail.EN_Return._1報廢歸還 && r.EN_Return != (int)Order_Detail.EN_Return._1報廢歸還_主 && r.EN_Return != (int)Order_Detail.EN_Return._1無償主件機構回收).OrderBy(r => r.StartDate).ThenBy(r => r.EndDate).ThenBy(r => r.ParentOrderDetailCode).ToList())
                    {
                        var detailItem = new ZendeVio.Web.Models.RenewOrder.Detail();
                        detailItem.Reflection(item);
                        detailItem.Stocks = item.Stocks;
                        // Zero or a negative id means no seat-width attribute, and the name is
                        // looked up only for a positive id. An id with no matching attribute
                        // leaves the name unchanged.
                        if (detailItem.SeatWidthAttrId > 0)
                        {
                            var seatWidth = productattrs.FirstOrDefault(r => r.Id == detailItem.SeatWidthAttrId);
                            if (seatWidth != null)
                            {
                                detailItem.SeatWidthAttrName = seatWidth.Name;
                            }
                        }
                        // Every listed line starts as not yet renewed, whatever status was copied
                        // from the source line.
                        detailItem.EN_RenewStatus = (int)Order_Detail.EN_RenewStatus.Item0未續租;
                        // Renewal begins the day after the current term ends. A line ending on the
                        // last day of a month renews from the first of the next month. This step
                        // requires EndDate to have a value.
                        detailItem.RenewStartDate = item.EndDate.Value.AddDays(1);
                        // The renewal end date is derived from the new start date and the line's
                        // period type.
                        detailItem.RenewEndDate = OrderHelper.GetEndDate(detailItem.RenewStartDate.Value, item.EN_PeriodType);
                        // A line is kept only when its product was found in productList and is
                        // marked recoverable; other lines are dropped from the renewal.
                        var product = productList.FirstOrDefault(r => r.Id == item.ProductId);
                        if (product != null && product.EN_Recovery == (int)Product_Main.EN_Recovery._1可回收)
                        {
                            // Related items are rebuilt against the same product list, so their
                            // product data matches the main lines.
                            detailItem.ltGifts = Helpers.Order.GetRenewRelationItems(item.ltGifts, productList);
                            detailItem.ltBundles = Helpers.Order.GetRenewRelationItems(item.ltBundles, productList);
                            detailItem.ltSupplies = Helpers.Order.GetRenewRelationItems(item.ltSupplies, productList);
                            headRes.Details.Add(detailItem);
                        }
                    }
                    //取得以上明細Ids中的主商品的所有狀態的子明細
                    var mainDetailIds = headRes.Details.Select(r => r.Id).ToList();
                    if (mainDetailIds.Count > 0)
                    {
                        // One query loads every child line of the kept mains in this order: not
                        // deleted and with EN_Status below 9999. This avoids a query per main
                        // line.
                        var childDetailList = await _orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.OrderId == orderObj.Id && r.EN_Status < 9999 && mainDetailIds.Contains(r.ParentOrderDetailId)).ToListAsync();
                        //effective child order id list
                        var childIds = childDetailList.Select(r => r.Id).ToList();
                        // Stock rows are fetched only for children that exist and only where a
                        // property number is set; with no children an empty list is used and the
                        // query is skipped.
                        List<VOrderDetailWithStock> cdetailList = default(List<VOrderDetailWithStock>);
                        if (childIds.Count > 0)
                        {
                            cdetailList = await _orderDetailWithStockRepo.ReadOnly().Where(r => r.PropertyNo != null && childIds.Contains(r.OrderDetailId)).ToListAsync();
                        }
                        else
                        {
                            cdetailList = new List<VOrderDetailWithStock>();
                        }
                        // Every kept detail gets a non-null AttachedItems list, even when it has
                        // no children.
                        foreach (var item in headRes.Details)
                        {
                            item.AttachedItems = new List<Models.RenewOrder.Detail.AttachedItem>();
                            // Only children with EN_Status below 600 are attached, even though the
                            // query above loaded children up to 9999. They are ordered by
                            // building, then room number.
                            foreach (var child in childDetailList.Where(r => r.EN_Status < 600 && r.ParentOrderDetailId == item.Id).OrderBy(r => r.EN_Building).ThenBy(r => r.RoomNo).ToList())
                            {
                                // A child adds one attached part for each property-numbered stock
                                // row in the same order whose OrderDetailId is the child's
                                // Id. A child with no such rows adds nothing.
                                var attachKey = cdetailList.Where(r => r.OrderId == child.OrderId && r.OrderDetailId == child.Id).OrderBy(r => r.ProductName).ToList();
                                foreach (var a in attachKey)
                                {
                                    // The name and buy type come from the child line, while the
                                    // code and property number come from the stock row. A child
                                    // with two property-numbered stock rows gives two entries with
                                    // the same ProductName and different PropertyNo values.
                                    item.AttachedItems.Add(new Models.RenewOrder.Detail.AttachedItem
                                    {
                                        ProductName = child.ProductName,
                                        ProductCode = a.ProductCode,
                                        PropertyNo = a.PropertyNo,
                                        EN_BuyType = child.EN_BuyType,
                                    });
                                }
                            }
                        }
                    }
                }
                Debug.AppendLog("========================== GetRenewOrder End ==========================");
                // The returned object carries the header, the delivery address, the invoice and
                // the filtered details with their attached parts.
                return headRes;
            }
            else
            {
                // Reached only when CheckAndGetUser returned no user.
                return null;
            }
        }
    }
}
