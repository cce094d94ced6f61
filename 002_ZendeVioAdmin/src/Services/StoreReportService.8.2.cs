/*
 * Builds store reports for the admin side: a repair list rendered as HTML table rows into a text
 * template, and consumable-fee, rental, transfer and freightage reports turned into worksheets by
 * the Excel export helpers. Each public method first gathers rows, either by streaming a report
 * view through a filter or by calling one of the private collectors, then groups them into
 * InvoiceItem groups of ListItem rows before export. The rental and transfer collectors follow one
 * pattern: find the store's own order numbers, query bill rows by status, verified-month range and
 * store relationship, group the bill rows per order and product, then attach property numbers from
 * stock rows. Both collectors add excluded fields to the shared _filter member and, for non-head
 * stores, set its DestinationStore, and those changes stay on it after they return.
 */
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Models;
using ZendeVio.Admin.Models.Export;
using ZendeVio.Admin.Models.Report.Store;
using ZendeVio.Admin.Models.Report.Store.Result;
using ZendeVio.Core.Constants;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using ZendeVio.Infrastructure.Interfaces;
using ZendeVio.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using NPOI.SS.UserModel;

namespace ZendeVio.Admin.Services
{
    public partial class StoreReportService : IStoreReportService
    {
        /// <summary>
        /// Renders repair items as one header row and one row per item, then fills a template: the
        /// item rows, joined by newlines, go to the detail placeholder and the account's store name
        /// goes to the store placeholder.
        /// </summary>
        public async Task<List<string>> RepairingReport(Core.Models.AccountInfo accountInfo, Query postBody)
        {
            var items = await GetRepairingItems(accountInfo, postBody);

            // The header cells are in the same order as the five cells added per item below, so a
            // new column needs a matching change in both places.
            var list = new List<string>(){
                "<tr>",
                "<td>產品編號</td>",
                "<td>產品名稱</td>",
                "<td>維修地點</td>",
                "<td>維修廠商</td>",
                "<td>費用總計(含稅)</td>",
                "</tr>"
            };

            items.ForEach(o =>
            {
                list.Add("<tr>");
                list.Add($"<td>{o.ProductCode}</td>");
                list.Add($"<td>{o.ProductName}</td>");
                list.Add($"<td>{o.DestinationStoreName}</td>");
                list.Add($"<td>{o.StoreName}</td>");
                list.Add($"<td>{o.FeeTotal}</td>");
                list.Add($"</tr>");
            });

            // These placeholder names are passed to the template helper without values, in a
            // separate array from the name/value pairs below.
            var paraArr = new string[] { "@@年月@@", "@@日期@@" };

            var sqlParaArr = new SqlParameter[]{
                new SqlParameter("@@store_name@@", accountInfo.StoreName),
                new SqlParameter("@@app_detail@@", string.Join('\n', list))
            };

            return await _replaceTemplateText(paraArr, sqlParaArr);
        }

        /// <summary>
        /// Streams report-view rows that match the destination store, business unit and repair date
        /// range, looks up each row's product code, then groups by destination store name and,
        /// within a store, by OrderParaId before exporting with 36 columns.
        /// </summary>
        public async Task<Worksheet> ConsumableFeeReport(Core.Models.AccountInfo accountInfo, Query postBody)
        {
            var filter = new VStoreRentalReportFilter();
            var returnItems = new List<ConsumableFeeItem>();

            filter.DestinationStore = (postBody.DestinationStore > 0) ?
                postBody.DestinationStore : -1;

            filter.BusinessUnit = postBody.BusinessUnit;
            // The request dates bound the repair date for this report, not the StartDate/EndDate
            // pair that the freightage report filters on.
            filter.StartRepairDate = postBody.StartDate;
            filter.EndRepairDate = postBody.EndDate;

            await foreach (var o in _dbContext.VStoreRentalReports.FindListAsync(filter))
            {
                var feeItem = new ConsumableFeeItem()
                {
                    DestinationStore = o.DestinationStore,
                    DestinationStoreName = o.DestinationStoreName,
                    BusinessUnit = o.BusinessUnit,
                    BusinessUnitName = o.BusinessUnitName,
                    ProductName = o.ProductName,
                    OrderParaId = o.ParaId,
                    FeeTotal = o.FeeTotal,
                    DamageDate = o.DamageDate,
                    RepaireDate = o.RepairDate,
                    ConsumableTotal = o.ConsumableTotal,
                    ConsumableQty = o.ConsumableQty,
                    ProductId = o.ProductId,
                    StoreName = o.StoreName,
                };

                // Product codes come from ProductMains, with one query per row that has a positive
                // ProductId. A missing product leaves ProductCode null, as do rows whose ProductId
                // is zero or less, and SingleOrDefaultAsync throws if two products share the id.
                if (o.ProductId > 0)
                {
                    var entity = await _dbContext.ProductMains.Where(o2 =>
                         o2.Id == feeItem.ProductId).SingleOrDefaultAsync();
                    feeItem.ProductCode = entity?.ProductCode;
                }

                returnItems.Add(feeItem);
            }

            var columnCnt = 36;
            // GroupBy keeps stores in order of first appearance. Within a store, rows sharing an
            // OrderParaId collapse into one ListItem whose fields, Total included, come from the
            // first row of that group and are not summed; for example, two rows with para id 7 and
            // fees 100 and 40 give one line with Total 100.
            var rows = returnItems.GroupBy(o => o.DestinationStoreName)
                .Select(o2 => new InvoiceItem()
                {
                    Rows = o2.GroupBy(o => o.OrderParaId).Select(o3 => new ListItem()
                    {
                        DestinationStoreName = o2.Key,
                        DamageDate = o3.First().DamageDate,
                        RepaireDate = o3.First().RepaireDate,
                        OrderParaId = o3.Key,
                        BusinessUnitName = o3.First().BusinessUnitName,
                        ProductName = o3.First().ProductName,
                        ProductCode = o3.First().ProductCode,
                        Total = o3.First().FeeTotal,
                        ConsumableTotal = o3.First().ConsumableTotal,
                        ConsumableQty = o3.First().ConsumableQty,
                    }).ToList()
                });

            // 36 is the column count passed to the column exporter together with 2; the freightage
            // report passes 12 in that position.
            return _exportReportColumnToExcel(rows,
                                "ConsumableFeeReport.xlsx", columnCnt, 2);
        }

        /// <summary>
        /// Groups the rental items by owner store name into one InvoiceItem each, orders the groups
        /// and exports them to the rental workbook.
        /// </summary>
        public async Task<Worksheet> RentalReport(Core.Models.AccountInfo accountInfo, Query postBody)
        {
            var items = await _getRentalItems(accountInfo, postBody);

            // The first ordering key compares the InvoiceItem's OwnerStoreName with the account's
            // store name. False sorts before true, so a group matching the account's own store
            // comes last and the others follow name order. Ties are broken by the first row's
            // OrderNum, and First cannot fail because GroupBy never yields an empty group.
            var data = items.GroupBy(o => o.OwnerStoreName)
                .Select(o2 => new InvoiceItem()
                {
                    Rows = o2.Select(o => new ListItem()
                    {
                        OrderNum = o.OrderNum,
                        TenantName = o.TenantName,
                        DeliveryReceiver = o.DeliveryReceiver,
                        OwnerStoreName = o.OwnerStoreName,
                        ChineseName = o.ChineseName,
                        ProductName = o.ProductName,
                        ProductCode = o.ProductCode,
                        PricingStartDate = o.PricingStartDate,
                        EndDate = o.EndDate,
                        Qty = o.Qty,
                        TransactionAmount = o.TransactionAmount,
                        Deposit = o.Deposit
                    }).ToList()

                }).OrderBy(o3 => o3.OwnerStoreName == accountInfo.StoreName)
                .ThenBy(o3 => o3.OwnerStoreName)
                .ThenBy(o3 => o3.Rows.First().OrderNum).ToList();

            return await _exportReportToExcel(data, "ReportRental.xlsx");
        }

        /// <summary>
        /// Uses the same grouping, ordering and row mapping as RentalReport, but takes its rows
        /// from the sales-type collector and exports them to the transfer workbook.
        /// </summary>
        public async Task<Worksheet> TransferReport(Core.Models.AccountInfo accountInfo, Query postBody)
        {
            var items = await _getTransferItems(accountInfo, postBody);


            var data = items.GroupBy(o => o.OwnerStoreName)
            .Select(o2 => new InvoiceItem()
            {
                Rows = o2.Select(o => new ListItem()
                {
                    OrderNum = o.OrderNum,
                    TenantName = o.TenantName,
                    DeliveryReceiver = o.DeliveryReceiver,
                    OwnerStoreName = o.OwnerStoreName,
                    ChineseName = o.ChineseName,
                    ProductName = o.ProductName,
                    ProductCode = o.ProductCode,
                    PricingStartDate = o.PricingStartDate,
                    EndDate = o.EndDate,
                    Qty = o.Qty,
                    TransactionAmount = o.TransactionAmount,
                    Deposit = o.Deposit
                }).ToList()

            }).OrderBy(o3 => o3.OwnerStoreName == accountInfo.StoreName).ThenBy(o3 => o3.OwnerStoreName)
            .ThenBy(o3 => o3.Rows.First().OrderNum)
            .ToList();

            return await _exportReportToExcel(data,
            "ReportTransfer.xlsx");
        }

        /// <summary>
        /// Streams report-view rows that have the account's store as OwnerStore. For each row it
        /// derives the name, address and self-pickup flag from the delivery address source and adds
        /// a remote-area charge for unknown five-character postcodes, then exports the rows grouped
        /// by destination store name.
        /// </summary>
        public async Task<Worksheet> FreightageReport(Core.Models.AccountInfo accountInfo, Query postBody, bool isIncludedRevenueShare)
        {
            var qryFilter = new VStoreRentalReportFilter();
            var returnItems = new List<FreightageItem>();

            qryFilter.BusinessUnit = postBody.BusinessUnit;
            // Unlike ConsumableFeeReport, DestinationStore is passed through as given, with no -1
            // substitution for values of zero or less.
            qryFilter.DestinationStore = postBody.DestinationStore;
            qryFilter.StartDate = postBody.StartDate;
            qryFilter.EndDate = postBody.EndDate;
            qryFilter.OwnerStore = accountInfo.StoreId;

            await foreach (var o in _dbContext.VStoreRentalReports.FindListAsync(qryFilter))
            {
                // Defaults: OwnerStoreName starts as the tenant name, the cost as 0 and SelfTake
                // as false. These stay when DENA_Source matches none of the branches below, and
                // Address is then left unset as well.
                var item = new FreightageItem()
                {
                    OwnerStoreName = o.TenantName,
                    DEN_PeriodType = o.PeriodUnit,
                    DEN_Delivery = o.DeliveryMode,
                    DeliveryDate = o.DeliveryDate,
                    PickupDate = o.DeliveryFinishDate,
                    DestinationStoreName = o.DestinationStoreName,
                    ProductName = o.ProductName,
                    ProductCode = o.ProductCode,
                    OrderId = o.OrderId,
                    OrderDetailId = o.OrderDetailId,
                    ParaId = o.ParaId,
                    DeliveryCost = 0,
                    SelfTake = false
                };

                // When a business unit name is sent, every row gets the same label built from the
                // request. For example, BusinessUnitName "North" with DestinationStoreName "A"
                // gives "North(A)", so the later grouping by destination store yields a single
                // group.
                if (string.IsNullOrWhiteSpace(postBody.BusinessUnitName) == false)
                {
                    item.DestinationStoreName =
                    $"{postBody.BusinessUnitName}({postBody.DestinationStoreName})";
                }

                // Without this flag RevenueShareRatio keeps the item's default value, and that
                // default is what gets exported.
                if (isIncludedRevenueShare)
                {
                    item.RevenueShareRatio = o.RevenueShare;
                }

                // Tenant-side sources (OwnerStore, Tenant, TenantStoreFront) label the row with
                // the tenant name, CustomerStore uses a fixed label, and the shipping-side sources
                // use the owner store name. The StoreFront sources take StoreFrontAddress and the
                // others take DeliveryAddress. SelfTake reads DEN_DeliveryR for Tenant and
                // ShippingR and reads DEN_Delivery otherwise.
                if (o.DENA_Source == (int)DeliveryAddressSource.OwnerStore)
                {
                    item.OwnerStoreName = o.TenantName;
                    item.Address = o.DeliveryAddress;
                    item.SelfTake = (o.DEN_Delivery == (int)DeliveryMode.PickUp);
                }
                else if (o.DENA_Source == (int)DeliveryAddressSource.Tenant)
                {
                    item.OwnerStoreName = o.TenantName;
                    item.Address = o.DeliveryAddress;
                    item.SelfTake = (o.DEN_DeliveryR == (int)DeliveryMode.PickUp);
                }
                else if (o.DENA_Source == (int)DeliveryAddressSource.TenantStoreFront)
                {
                    item.OwnerStoreName = o.TenantName;
                    item.Address = o.StoreFrontAddress;
                    item.SelfTake = (o.DEN_Delivery == (int)DeliveryMode.PickUp);
                }
                else if (o.DENA_Source == (int)DeliveryAddressSource.CustomerStore)
                {
                    // Customer-side rows get this literal label in place of a store name.
                    item.OwnerStoreName = "(客戶端)";
                    item.Address = o.DeliveryAddress;
                    item.SelfTake = (o.DEN_Delivery == (int)DeliveryMode.PickUp);
                }
                else if (o.DENA_Source == (int)DeliveryAddressSource.Shipping)
                {
                    item.OwnerStoreName = o.OwnerStoreName;
                    item.Address = o.DeliveryAddress;
                    item.SelfTake = (o.DEN_Delivery == (int)DeliveryMode.PickUp);
                }
                else if (o.DENA_Source == (int)DeliveryAddressSource.ShippingR)
                {
                    item.OwnerStoreName = o.OwnerStoreName;
                    item.Address = o.DeliveryAddress;
                    item.SelfTake = (o.DEN_DeliveryR == (int)DeliveryMode.PickUp);
                }
                else if (o.DENA_Source == (int)DeliveryAddressSource.ShippingStoreFront)
                {
                    item.OwnerStoreName = o.OwnerStoreName;
                    item.Address = o.StoreFrontAddress;
                    item.SelfTake = (o.DEN_Delivery == (int)DeliveryMode.PickUp);
                }
                else if (o.DENA_Source == (int)DeliveryAddressSource.ShippingTenant)
                {
                    item.OwnerStoreName = o.OwnerStoreName;
                    item.Address = o.DeliveryAddress;
                    item.SelfTake = (o.DEN_Delivery == (int)DeliveryMode.PickUp);
                }
                else if (o.DENA_Source == (int)DeliveryAddressSource.Shipper)
                {
                    item.OwnerStoreName = o.OwnerStoreName;
                    item.Address = o.DeliveryAddress;
                    item.SelfTake = (o.DEN_Delivery == (int)DeliveryMode.PickUp);
                }

                // A five-character address is treated as a postcode. SingleAsync throws when no
                // PostCodes row, or more than one, has that code, and the catch then applies the
                // request's RemoteFreightage. The catch takes any exception, so a failed query
                // also leads to the remote charge. Any other address, including null, keeps
                // DeliveryCost at 0.
                if (item.Address?.Length == 5)
                {
                    try
                    {
                        await _dbContext.PostCodes.SingleAsync(o2 => o2.Code == item.Address);
                    }
                    catch (Exception e)
                    {
                        item.DeliveryCost = postBody.RemoteFreightage;
                    }
                }

                // One query per row checks whether the order has an OrderOthers entry of
                // AdjustType.Baby. A match sets SpecialFlag to 1; otherwise the flag keeps its
                // default.
                var itemO = await _dbContext.OrderOthers.Where(o5 =>
                    o5.OrderId == item.OrderId &&
                    o5.SpecialField == AdjustType.Baby).FirstOrDefaultAsync();

                if (itemO is not null)
                {
                    item.SpecialFlag = 1;
                }

                returnItems.Add(item);
            }

            var columnCnt = 36;
            // Each ListItem fills TenantName from the derived OwnerStoreName and PickupAddress
            // from the same Address, so those columns mirror those values. The groups are ordered
            // by the InvoiceItem's DestinationStoreName.
            var rows = returnItems.GroupBy(o => o.DestinationStoreName)
                .Select(o2 => new InvoiceItem()
                {
                    Rows = o2.Select(o => new ListItem()
                    {
                        DestinationStoreName = o.DestinationStoreName,
                        OwnerStoreName = o.OwnerStoreName,
                        Address = o.Address,
                        RevenueShareRatio = o.RevenueShareRatio,
                        TenantName = o.OwnerStoreName,
                        DeliveryDate = o.DeliveryDate,
                        PickupDate = o.PickupDate,
                        PickupAddress = o.Address,
                        OrderId = o.OrderId,
                        ProductName = o.ProductName,
                        ProductCode = o.ProductCode,
                        DeliveryCost = o.DeliveryCost,
                        SelfTake = o.SelfTake,

                    }).ToList()
                }).OrderBy(o3 => o3.DestinationStoreName)
                .ToList();

            return _exportReportColumnToExcel(rows,
            "FreightageReport.xlsx", columnCnt, 12);
        }

        /// <summary>
        /// Collects the rental-type bill lines visible to the account's store. Each line covers one
        /// combination of order number, product, verification state, verified month and buy type,
        /// with a summed period quantity and property numbers joined from the stock rows.
        /// </summary>
        private async Task<List<Result.Rentaltem>> _getRentalItems
            (Core.Models.AccountInfo accountInfo, Query postBody)
        {
            #region 租賃類型
            // These exclusions are added to the shared _filter on every call and remain on it
            // afterwards; the transfer collector adds the same five.
            _filter.ExcludedFields.Add(o => o.ProductId);
            _filter.ExcludedFields.Add(o => o.ProductName);
            _filter.ExcludedFields.Add(o => o.ProductCode);
            _filter.ExcludedFields.Add(o => o.ParaId);
            _filter.ExcludedFields.Add(o => o.ProductAmount);

            var ltOrderNums = new List<string>();
            var ltOrderMainIdAll = new List<long>();

            DateTime? startMonth = null;
            DateTime endMonth;
            _getVerifiedMonth(out startMonth,
                out endMonth, postBody.VerifiedMonth);
            // These are the order numbers where this store is both tenant and pickup store on
            // open, undeleted, check-finished report rows. They decide which branch of the store
            // condition below a bill falls into.
            ltOrderNums = await _dbContext
                .VStoreRentalReports.Where(o =>
                o.Closed == false &&
                o.LogicalDelete == false &&
                o.CheckStatusFinish == true &&
                o.TenantId == accountInfo.StoreId &&
                o.PickupId == accountInfo.StoreId
                ).Select(o2 => o2.OrderNum).Distinct().ToListAsync();

            ltOrderMainIdAll = await _dbContext
                .VStoreRentalReports.Where(o =>
                o.Closed == false &&
                o.LogicalDelete == false &&
                o.CheckStatusFinish == true &&
                o.TenantId == accountInfo.StoreId &&
                o.PickupId == accountInfo.StoreId
                ).Select(o2 => o2.OrderId).ToListAsync();

            startMonth = null;
            _getVerifiedMonth(out startMonth,
                out endMonth, postBody.VerifiedMonth);

            // A bill is kept when Seq is not 1, its status lies above Cancel up to Shipped,
            // EN_Authentication is not -1, verification is not Deny, the service type is Rental
            // and VerifiedMonth lies in range, with no lower bound when startMonth is null. The
            // store must then match one of three cases. The first is owner or closing store with
            // pickup elsewhere and the order not in ltOrderNums. The second is owner or closing
            // store with this store as both pickup and closing store and the order in ltOrderNums.
            // The third, for a Middle-level account only, is owner's parent or closing store.
            var rentals = await _dbContext.ReportStoreBills.Where(o =>
                o.Seq != 1 &&
                o.EN_Status > (int)OrderStatus.Cancel &&
                o.EN_Status <= (int)OrderStatus.Shipped &&
                o.EN_Authentication != -1 &&
                o.EN_Verified != (int)CheckVerified.Deny &&
                o.EN_RentedFor == (int)RentalServiceType.Rental &&
                (startMonth == null || o.VerifiedMonth >= startMonth) &&
                o.VerifiedMonth <= endMonth &&
                (
                    (
                        (o.OwnerStoreId == accountInfo.StoreId ||
                        o.ClosingStore == accountInfo.StoreId)
                        &&
                            (
                                o.PickupId != accountInfo.StoreId &&
                                ltOrderNums.Contains(o.GroupOrderNum) == false
                            )
                    )
                    ||
                        (
                        (
                            o.OwnerStoreId == accountInfo.StoreId ||
                            o.ClosingStore == accountInfo.StoreId
                        )
                        &&
                            (
                                o.PickupId == accountInfo.StoreId &&
                                ltOrderNums.Contains(o.GroupOrderNum) == true &&
                                o.ClosingStore == o.PickupId
                            )
                        )
                    ||
                    (
                        (
                            o.OwnerStoreParentId == accountInfo.StoreId ||
                            o.ClosingStore == accountInfo.StoreId)
                            &&
                            (BuLevel.Middle == accountInfo.StoreLevel)
                    )
                )
            ).ToListAsync();
            var rentalStocks = new List<VOrderDetailWithStock>();

            // Stock rows are loaded only when at least one bill matched; otherwise rentalStocks
            // stays empty and no PropertyNo is set.
            if (rentals.Count > 0)
            {
                ltOrderMainIdAll.AddRange(
                    rentals.Select
                        (o => o.OriginalDetailId).ToList());
                ltOrderMainIdAll = ltOrderMainIdAll.Distinct().ToList();

                // Head-level accounts take every stock row the filter returns. Other levels first
                // take, from an unrestricted pass, the rows whose DestinationStore is this store,
                // then run the filter again restricted to this store and add all the rows it
                // returns.
                if (accountInfo.StoreLevel == BuLevel.Head)
                {
                    await foreach (var o in _dbContext.VOrderDetailWithStocks.FindListAsync(_filter))
                    {
                        rentalStocks.Add(o);
                    }
                }
                else
                {
                    await foreach (var o in _dbContext.VOrderDetailWithStocks.FindListAsync(_filter))
                    {
                        if (o.DestinationStore == accountInfo.StoreId)
                        {
                            rentalStocks.Add(o);
                        }
                    }

                    // Restricting the filter here is what makes the second pass differ from the
                    // first, and the value remains set on _filter after the method returns.
                    _filter.DestinationStore = new List<long>()
                    { accountInfo.StoreId };

                    await foreach (var o in _dbContext.VOrderDetailWithStocks.FindListAsync(_filter))
                    {
                        rentalStocks.Add(o);
                    }
                }
                // Distinct removes entries that are equal under VOrderDetailWithStock's equality,
                // since the two passes may return the same row.
                rentalStocks = rentalStocks.Distinct().ToList();
            }
            // The grouping key is GroupOrderNum, ProductId, EN_Verified, VerifiedMonth and
            // EN_BuyType. Descriptive fields come from the group's first row; StartDate is the
            // earliest and EndDate the latest, PeriodQty sums OrderHelper.PeriodQty over the rows,
            // and EN_Status comes from the row with the highest DetailId. OriginalDetailId is the
            // first positive value, or 0 when none is positive; for example, rows with 0 and 55
            // give 55.
            var data = rentals
                .GroupBy(o => new
                {
                    o.GroupOrderNum,
                    o.ProductId,
                    o.EN_Verified,
                    o.VerifiedMonth,
                    o.EN_BuyType
                })
                .Select(o => new Result.Rentaltem()
                {
                    OrderIds = o.Select(o => o.OrderId).Distinct().ToList(),
                    OrderNum = o.Key.GroupOrderNum,
                    TenantName = o.First().TenantName,
                    DeliveryReceiver = o.First().DeliveryReceiver,
                    OwnerStoreId = o.First().OwnerStoreId,
                    OwnerStoreName = o.First().OwnerStoreName,
                    OrderDetailIds = o.Select(o => o.DetailId).ToList(),
                    OriginalDetailId =
                        o.Where(o => o.OriginalDetailId > 0)
                        .Select(o => o.OriginalDetailId).FirstOrDefault(),
                    ParentProductId = o.First().ParentProductId,
                    ProductId = o.Key.ProductId,
                    EN_Recovery = o.First().EN_Recovery,
                    ProductCode = o.First().ProductCode,
                    SeatWidthAttrName = o.First().SeatWidthAttrName,
                    StartDate = o.Min(o => o.StartDate),
                    EndDate = o.Max(o => o.EndDate),
                    EN_PeriodType = o.First().EN_PeriodType,
                    PeriodQty = o.Sum(o =>
                        OrderHelper.PeriodQty(o.EN_PeriodType, o.StartDate, o.EndDate)),
                    UnitPrice = o.First().UnitPrice,
                    Cost = o.First().Cost,
                    Qty = o.First().Qty,
                    EN_BuyType = o.Key.EN_BuyType,
                    EN_Status = o.OrderByDescending(o => o.DetailId).First().EN_Status,
                    EN_Verified = o.Key.EN_Verified,
                    VerifiedMonth = o.Key.VerifiedMonth,
                }).ToList();

            // Property numbers are matched first on OriginalDetailId and, only if that finds
            // nothing, on any of the group's DetailIds. The distinct values are comma-joined, so
            // A, A, B gives "A,B".
            foreach (var obj in data)
            {
                var items = rentalStocks.Where(o =>
                    o.OrderDetailId == obj.OriginalDetailId
                    ).ToList();

                if (items.Count > 0)
                {
                    obj.PropertyNo = String.Join(",",
                        items.Select(o => o.PropertyNo).Distinct());
                }
                else
                {
                    items = rentalStocks.Where(o =>
                        obj.OrderDetailIds.Contains(o.OrderDetailId)
                        ).ToList();

                    if (items.Count > 0)
                    {
                        obj.PropertyNo = String.Join(",",
                            items.Select(o => o.PropertyNo).Distinct());
                    }
                }

                // Single runs a synchronous query inside the loop and throws unless exactly one
                // OrderDetail has the OriginalDetailId.
                if (obj.EN_RentedFor == RentalServiceType.Rental)
                {
                    obj.EN_RentalType = (RentalType)_dbContext.OrderDetails.Single(o =>
                        o.Id == obj.OriginalDetailId).RentalType;
                }
            }

            return data;
            #endregion 租賃類型
        }

        /// <summary>
        /// Collects the sales-type bill lines using the same store rules, grouping and property
        /// lookup as the rental collector. It also leaves out after-sales purchases and a set of
        /// adjustment types such as transfers and installations.
        /// </summary>
        private async Task<List<Result.Rentaltem>> _getTransferItems
            (Core.Models.AccountInfo accountInfo, Query postBody)
        {
            #region 移轉類型
            // These are the same five exclusions as in the rental collector, and they are likewise
            // added to the shared _filter on each call.
            _filter.ExcludedFields.Add(o => o.ProductId);
            _filter.ExcludedFields.Add(o => o.ProductName);
            _filter.ExcludedFields.Add(o => o.ProductCode);
            _filter.ExcludedFields.Add(o => o.ParaId);
            _filter.ExcludedFields.Add(o => o.ProductAmount);

            var ltOrderNums = new List<string>();
            var ltOrderMainIdAll = new List<long>();

            DateTime? startMonth = null;
            DateTime endMonth;
            _getVerifiedMonth(out startMonth,
            out endMonth, postBody.VerifiedMonth);
            // This is the same own-store order number lookup as in the rental collector, and it
            // selects the branch of the store condition for each bill.
            ltOrderNums = await _dbContext
            .VStoreRentalReports.Where(o =>
            o.Closed == false &&
            o.LogicalDelete == false &&
            o.CheckStatusFinish == true &&
            o.TenantId == accountInfo.StoreId &&
            o.PickupId == accountInfo.StoreId
            ).Select(o2 => o2.OrderNum).Distinct().ToListAsync();

            ltOrderMainIdAll = await _dbContext
            .VStoreRentalReports.Where(o =>
            o.Closed == false &&
            o.LogicalDelete == false &&
            o.CheckStatusFinish == true &&
            o.TenantId == accountInfo.StoreId &&
            o.PickupId == accountInfo.StoreId
            ).Select(o2 => o2.OrderId).ToListAsync();

            startMonth = null;
            _getVerifiedMonth(out startMonth,
            out endMonth, postBody.VerifiedMonth);

            // This differs from the rental query only in requiring the Sales service type,
            // rejecting the AfterSales buy type and rejecting the listed SpecialField adjustments.
            // The verified-month bounds and the three-way store condition are the same.
            var rentals = await _dbContext.ReportStoreBills.Where(o =>
            o.Seq != 1 &&
            o.EN_Status > (int)OrderStatus.Cancel &&
            o.EN_Status <= (int)OrderStatus.Shipped &&
            o.EN_Authentication != -1 &&
            o.EN_Verified != (int)CheckVerified.Deny &&
            o.EN_RentedFor == (int)RentalServiceType.Sales &&
            o.EN_BuyType != (int)BuyType.AfterSales &&
            o.SpecialField != AdjustType.Transfer &&
            o.SpecialField != AdjustType.Installation &&
            o.SpecialField != AdjustType.Reinstallation &&
            o.SpecialField != AdjustType.SuspensionDisposal &&
            o.SpecialField != AdjustType.Disinstallation &&
            o.SpecialField != AdjustType.VehicleHandoverDelivery &&
            o.SpecialField != AdjustType.VehicleHandoverPickup &&
            o.SpecialField != AdjustType.FeesCollected &&
            (startMonth == null || o.VerifiedMonth >= startMonth) &&
            o.VerifiedMonth <= endMonth &&
            (
                (
                    (o.OwnerStoreId == accountInfo.StoreId ||
                    o.ClosingStore == accountInfo.StoreId)
                    &&
                        (
                            o.PickupId != accountInfo.StoreId &&
                            ltOrderNums.Contains(o.GroupOrderNum) == false
                        )
                )
                ||
                    (
                    (
                        o.OwnerStoreId == accountInfo.StoreId ||
                        o.ClosingStore == accountInfo.StoreId
                    )
                    &&
                        (
                            o.PickupId == accountInfo.StoreId &&
                            ltOrderNums.Contains(o.GroupOrderNum) == true &&
                            o.ClosingStore == o.PickupId
                        )
                    )
                ||
                (
                    (
                        o.OwnerStoreParentId == accountInfo.StoreId ||
                        o.ClosingStore == accountInfo.StoreId)
                        &&
                        (BuLevel.Middle == accountInfo.StoreLevel)
                )
            )
            ).ToListAsync();

            var ltOrderItems = new List<Result.Rentaltem>();
            var rentalStocks = new List<VOrderDetailWithStock>();

            // As in the rental collector, stock rows load only when bills matched. Head-level
            // accounts take all filtered rows, while other levels use two passes, the second
            // restricted to this store.
            if (rentals.Count > 0)
            {
                ltOrderMainIdAll.AddRange(rentals.Select
                (o => o.OriginalDetailId).ToList());
                ltOrderMainIdAll = ltOrderMainIdAll.Distinct().ToList();

                if (accountInfo.StoreLevel == BuLevel.Head)
                {
                    await foreach (var o in _dbContext.VOrderDetailWithStocks.FindListAsync(_filter))
                    {
                        rentalStocks.Add(o);
                    }
                }
                else
                {
                    await foreach (var o in _dbContext.VOrderDetailWithStocks.FindListAsync(_filter))
                    {
                        if (o.DestinationStore == accountInfo.StoreId)
                        {
                            rentalStocks.Add(o);
                        }
                    }

                    _filter.DestinationStore = new List<long>()
                    { accountInfo.StoreId };

                    await foreach (var o in _dbContext.VOrderDetailWithStocks.FindListAsync(_filter))
                    {
                        rentalStocks.Add(o);
                    }

                }
                rentalStocks = rentalStocks.Distinct().ToList();
            }
            // Unlike the rental grouping, OrderIds keeps duplicates, and OriginalDetailId is the
            // first row's value even when it is 0 or negative.
            var data2 = rentals
            .GroupBy(o => new
            {
                o.GroupOrderNum,
                o.ProductId,
                o.EN_Verified,
                o.VerifiedMonth,
                o.EN_BuyType
            })
            .Select(o => new Result.Rentaltem()
            {
                OrderIds = o.Select(o => o.OrderId).ToList(),
                OrderNum = o.Key.GroupOrderNum,
                TenantName = o.First().TenantName,
                DeliveryReceiver = o.First().DeliveryReceiver,
                OwnerStoreId = o.First().OwnerStoreId,
                OwnerStoreName = o.First().OwnerStoreName,
                OrderDetailIds = o.Select(o => o.DetailId).ToList(),
                OriginalDetailId = o.Select(o => o.OriginalDetailId).FirstOrDefault(),
                ParentProductId = o.First().ParentProductId,
                ProductId = o.Key.ProductId,
                EN_Recovery = o.First().EN_Recovery,
                ProductCode = o.First().ProductCode,
                SeatWidthAttrName = o.First().SeatWidthAttrName,
                StartDate = o.Min(o => o.StartDate),
                EndDate = o.Max(o => o.EndDate),
                EN_PeriodType = o.First().EN_PeriodType,
                PeriodQty = o.Sum(o =>
                    OrderHelper.PeriodQty(o.EN_PeriodType, o.StartDate, o.EndDate)),
                UnitPrice = o.First().UnitPrice,
                Cost = o.First().Cost,
                Qty = o.First().Qty,
                EN_BuyType = o.Key.EN_BuyType,
                EN_Status = o.OrderByDescending(o => o.DetailId).First().EN_Status,
                EN_Verified = o.Key.EN_Verified,
                VerifiedMonth = o.Key.VerifiedMonth,
            }).ToList();

            // A stock row matches if it has the OriginalDetailId or any of the group's DetailIds,
            // all in a single pass, so both kinds of property number are combined before their
            // distinct values are comma-joined.
            foreach (var obj in data2)
            {
                var items = rentalStocks.Where(o =>
                o.OrderDetailId == obj.OriginalDetailId ||
                obj.OrderDetailIds.Contains(o.OrderDetailId)
                ).ToList();

                if (items.Count > 0)
                {
                    obj.PropertyNo = String.Join(",",
                    items.Select(o => o.PropertyNo).Distinct());
                }

                // Single throws unless exactly one OrderDetail has the OriginalDetailId, and it
                // runs a synchronous query on each loop iteration.
                if (obj.EN_RentedFor == RentalServiceType.Rental)
                {
                    obj.EN_RentalType = (RentalType)
                    _dbContext.OrderDetails.Single(o => o.Id == obj.OriginalDetailId).RentalType;
                }
            }

            return data2;
            #endregion 移轉類型
        }
        /// <summary>
        /// Turns the request's VerifiedMonth text into the month bounds that both bill queries use.
        /// </summary>
        private void _getVerifiedMonth(out DateTime? startMonth,
                                        out DateTime endMonth, string verifiedMonth)
        {
            // With no month range given, the start stays null and the end is today; the bill
            // queries then apply no lower bound on VerifiedMonth.
            startMonth = null;
            endMonth = DateTime.Today;

            if (string.IsNullOrWhiteSpace(verifiedMonth) == false)
            {
                // The range is read as two dates separated by " ~ ", and each side goes through
                // DateTime.Parse under the current culture. An unparsable side throws
                // FormatException, and text without the separator throws when values[1] is read.
                string[] values = verifiedMonth.Split(" ~ ");

                startMonth = DateTime.Parse(values[0]);
                endMonth = DateTime.Parse(values[1]);
            }
        }
    }
}
