/*
 * Builds rental report rows from rental report view records. Stocks linked to order details and
 * the orders' other fees are loaded in two bulk queries first. A loop then turns each record into
 * one ListItem: it copies the record's fields, masks or omits contact, price and invoice data
 * depending on the rental purpose and order source, formats the delivery and takeback addresses,
 * and attaches the matching stocks and summed fees from the preloaded results.
 */
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.Report.Rental.Result;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Models;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static System.Runtime.CompilerServices.RuntimeHelpers;

namespace ZendeVio.Admin.Services
{
    public partial class ReportService : IReportService
    {
        /// <summary>
        /// Returns one ListItem per input record, in input order. An empty input gives an empty
        /// list, though both queries still run.
        /// </summary>
        public async Task<List<ListItem>> GetRentalList(List<VOrderRentalReport> entities)
        {
            // Detail ids are collected together with any nonzero original detail ids, so one query
            // can fetch stocks for both. An id can appear twice, which only repeats a value in the
            // Contains filter.
            var orderDetailIds = entities.Select(o => o.OrderDetailId).ToList();
            orderDetailIds.AddRange(entities.Where(o => o.OrderDetailOriginalId > 0).Select(o => o.OrderDetailOriginalId).ToList());

            // Joins detail-to-stock links with stock rows, skipping soft-deleted rows on both
            // sides (DeleteDatetime set). Each result pairs the detail id with a slim stock
            // projection, so one detail with three stocks yields three pairs.
            var list_stock = await _orderDetailStockRepo.ReadOnly().Where(r => r.DeleteDatetime == null && orderDetailIds.Contains(r.OrderDetailId))
                .Join(_stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null),
                _detail => _detail.StockId,
                _stock => _stock.Id,
                (_detail, _stock) => new
                {
                    OrderDetailId = _detail.OrderDetailId,

                    stockObj = new Core.Models.Stock.ListItem
                    {
                        Id = _stock.Id,
                        ProductId = _stock.ProductId,
                        PropertyNo = _stock.PropertyNo,
                        SeatWidthAttrId = _stock.SeatWidthAttrId,
                    }
                }).ToListAsync();

            // Fetches the non-deleted other-fee rows for every order in the input in one query.
            // Rows are matched to each item in memory later.
            var list_other = await _orderOtherRepo.ReadOnly().Where(r => r.DeleteDatetime == null && entities.Select(o => o.OrderMainId).Contains(r.OrderId)).ToListAsync();

            var items = new List<ListItem>();
            foreach (var entity in entities)
            {
                // Type, status and verification fields are copied unchanged. The contact, invoice
                // and address fields are set below according to the order's rules.
                var m = new ListItem()
                {
                    OrderId = entity.OrderMainId,
                    OrderNum = entity.OrderNum,
                    EN_Type = entity.EN_Type,
                    EN_RentedFor = entity.EN_RentedFor,
                    EN_PayMethod = entity.EN_PayMethod,
                    EN_ShippingMethod = entity.EN_ShippingMethod,
                    OwnerStoreId = entity.OwnerStoreId,
                    OwnerStoreName = entity.OwnerShortName,
                    EN_BillType = entity.EN_BillType,
                    EN_InvoiceType = entity.EN_InvoiceType,
                    EN_PaymentStatus = entity.EN_PaymentStatus,
                    EN_Source = entity.EN_Source,
                    Remark = entity.Remark,
                    CreateDatetime = entity.CreateDatetime,
                    EN_BuyType = entity.EN_BuyType,
                    ProductId = entity.ProductId,
                    CategoryId = entity.CategoryId,
                    CategoryName = entity.CategoryName,
                    ParentCategoryId = entity.ParentCategoryId,
                    ParentCategoryName = entity.ParentCategoryName,
                    ProductCode = entity.ProductCode,
                    SeatWidthAttrId = entity.SeatWidthAttrId,
                    SeatWidthAttrName = entity.SeatWidthAttrName,
                    StartDate = entity.StartDate,
                    EndDate = entity.EndDate,
                    EN_PeriodType = entity.EN_PeriodType,
                    Qty = entity.Qty,
                    EN_DetailStatus = entity.EN_DetailStatus,

                    EN_ShipPlace = entity.EN_ShipPlace,
                    EN_Verified = entity.EN_Verified,
                    VerifiedMonth = entity.VerifiedMonth,
                    EN_FreightVerified = entity.EN_FreightVerified,
                    FreightVerifiedMonth = entity.FreightVerifiedMonth,
                };



                // Tenant, contact and price fields are filled only for customer rentals (客人租用); other
                // rentals show "--" for contacts and leave the price fields unset.
                if (m.RentedFor == Core.Enums.OrderMain.RentedFor.客人租用)
                {
                    m.TenantName = entity.TenantName;
                    m.TenantMobile = entity.TenantMobile;

                    m.DeliveryReceiver = entity.DeliveryReceiver;
                    m.DeliveryMobile = entity.DeliveryMobile;

                    m.TakebackReceiver = entity.TakebackReceiver;
                    m.TakebackMobile = entity.TakebackMobile;

                    #region 金额
                    m.UnitPrice = entity.UnitPrice;
                    m.ConsumableFee = entity.ConsumableFee;
                    m.Deposit = entity.Deposit;
                    m.Freightage = entity.Freightage;
                    #endregion
                }
                else
                {
                    m.TenantName = "--";
                    m.TenantMobile = "--";

                    m.DeliveryReceiver = "--";
                    m.DeliveryMobile = "--";

                    m.TakebackReceiver = "--";
                    m.TakebackMobile = "--";
                }

                // Invoice details and email are copied only for direct-customer (直客) orders; for
                // other sources these fields stay unset.
                if (m.Source == Core.Enums.OrderMain.Source.直客)
                {
                    // Email is set for every direct-customer order, whatever its invoice or bill
                    // type.
                    m.Email = entity.Email;

                    // Tax number and invoice title apply only to 三聯式 invoices.
                    if (m.InvoiceType == Core.Enums.OrderMain.InvoiceType.三聯式)
                    {
                        m.InvoiceTaxNo = entity.InvoiceTaxNo;
                        m.InvoiceTitle = entity.InvoiceTitle;
                    }

                    // Paper (紙本) bills carry receiver, mobile and address; every other bill type
                    // carries the mobile barcode instead.
                    if (m.BillType == Core.Enums.OrderMain.BillType.紙本)
                    {
                        m.InvoiceReceiver = entity.InvoiceReceiver;
                        m.InvoiceMobile = entity.InvoiceMobile;
                        // County, city and street are joined with no separator, so "A", "B" and
                        // "C" give "ABC".
                        m.InvoiceAddress = $"{entity.InvoiceCounty}{entity.InvoiceCity}{entity.InvoiceAddress}";
                    }
                    else
                    {
                        m.MobileBarcode = entity.MobileBarcode;
                    }
                }


                // A positive store id means the handover happens at a store: only the store name
                // is shown, prefixed [店]. Otherwise the home address is built from county, city
                // and street and prefixed [府]. For example, store 0 with "A", "B", "C" gives
                // "[府]ABC". Takeback below follows the same rule.
                if (entity.DeliveryStoreId > 0) m.DeliveryAddress = $"[店]{entity.DeliveryStoreName}";
                else m.DeliveryAddress = $"[府]{entity.DeliveryCounty}{entity.DeliveryCity}{entity.DeliveryAddress}";

                if (entity.TakebackStoreId > 0) m.TakebackAddress = $"[店]{entity.TakebackStoreName}";
                else m.TakebackAddress = $"[府]{entity.TakebackCounty}{entity.TakebackCity}{entity.TakebackAddress}";

                

                // Stocks of the record's own detail are attached first.
                m.ltStocks = list_stock.Where(o => o.OrderDetailId == entity.OrderDetailId).Select(o => o.stockObj).ToList();

                // When an original detail exists, its stocks replace the list above rather than
                // being added to it. Detail 10 with original 7 ends up with detail 7's stocks
                // only, even if detail 10 has its own.
                if (entity.OrderDetailOriginalId > 0)
                {
                    m.ltStocks = list_stock.Where(o => o.OrderDetailId == entity.OrderDetailOriginalId).Select(o => o.stockObj).ToList();
                }

                // Other fees belong to the whole order, so every detail row of the same order gets
                // the same list. Rows are grouped by fee type and summed: two rows of one type
                // with fees 100 and 50 become one OtherItem with Fee 150.
                m.ltOthers = list_other.Where(o => o.OrderId == entity.OrderMainId)
                    .GroupBy(o => o.EN_Type).Select(g => new OtherItem
                {
                    EN_Type = g.Key,
                    Fee = g.Sum(o => o.Fee)
                }).ToList();



                items.Add(m);
            }


            return items;
        }
    }
}
