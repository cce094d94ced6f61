using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.Report.Rental;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Interfaces;
using Microsoft.EntityFrameworkCore;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Velvevio;

namespace ZendeVio.Admin.Services
{
    public partial class ReportService : IReportService
    {
        private readonly IRepository<ProductMain> _productMainRepo;
        private readonly IRepository<ProductCategory> _categoryRepo;
        private readonly IRepository<Stock> _stockRepo;
        private readonly IRepository<StockLog> _stockLogRepo;
        private readonly IRepository<StockRepairing> _stockRepairingRepo;
        private readonly IRepository<OemProductMain> _oemProductMainRepo;
        private readonly IRepository<OemProductCategory> _oemCategoryRepo;
        private readonly IRepository<OemStock> _oemStockRepo;
        private readonly IRepository<OemStockLog> _oemStockLogRepo;
        private readonly IRepository<OemStockRepairing> _oemStockRepairingRepo;
        private readonly IRepository<RentToSale> _rentToSaleRepo;
        private readonly IRepository<VSaleOrdersReport> _saleOrdersReportRepo;
        private readonly IRepository<VOperatingRentalReport> _operatingRentalReportRepo;
        private readonly IRepository<VOrderOtherReport> _orderOtherReportRepo;
        private readonly IRepository<VOrderRentalReport> _orderRentalReportRepo;
        private readonly IRepository<OrderDetailStock> _orderDetailStockRepo;
        private readonly IRepository<OrderOther> _orderOtherRepo;
        private readonly IProductService _productService;
        private readonly IReportHelperService _reportHelperService;

        public ReportService(
            IRepository<ProductMain> productMainRepo,
            IRepository<ProductCategory> categoryRepo,
            IRepository<Stock> stockRepo,
            IRepository<StockLog> stockLogRepo,
            IRepository<StockRepairing> stockRepairingRepo,
            IRepository<OemProductMain> oemProductMainRepo,
            IRepository<OemProductCategory> oemCategoryRepo,
            IRepository<OemStock> oemStockRepo,
            IRepository<OemStockLog> oemStockLogRepo,
            IRepository<OemStockRepairing> oemStockRepairingRepo,
            IRepository<RentToSale> rentToSaleRepo,
            IRepository<VSaleOrdersReport> saleOrdersReportRepo,
            IRepository<VOperatingRentalReport> operatingRentalReportRepo,
            IRepository<VOrderOtherReport> orderOtherReportRepo,
            IRepository<VOrderRentalReport> orderRentalReportRepo,
            IRepository<OrderDetailStock> orderDetailStockRepo,
            IRepository<OrderOther> orderOtherRepo,
            IProductService productService,
            IReportHelperService reportHelperService)
        {
            _productMainRepo = productMainRepo;
            _categoryRepo = categoryRepo;
            _stockRepo = stockRepo;
            _stockLogRepo = stockLogRepo;
            _stockRepairingRepo = stockRepairingRepo;
            _oemProductMainRepo = oemProductMainRepo;
            _oemCategoryRepo = oemCategoryRepo;
            _oemStockRepo = oemStockRepo;
            _oemStockLogRepo = oemStockLogRepo;
            _oemStockRepairingRepo = oemStockRepairingRepo;
            _rentToSaleRepo = rentToSaleRepo;
            _saleOrdersReportRepo = saleOrdersReportRepo;
            _operatingRentalReportRepo = operatingRentalReportRepo;
            _orderOtherReportRepo = orderOtherReportRepo;
            _orderRentalReportRepo = orderRentalReportRepo;
            _orderDetailStockRepo = orderDetailStockRepo;
            _orderOtherRepo = orderOtherRepo;
            _productService = productService;
            _reportHelperService = reportHelperService;
        }

        #region Rental
        public IOrderedQueryable<VOrderRentalReport> GetRentalQuery(Models.Report.Rental.Query postBody)
        {
            string keyword = "";
            if (postBody.Keyword != null && postBody.Keyword.Trim().Length > 0)
            {
                keyword = postBody.Keyword.Trim().ToLower();
            }

            // Each filter is skipped when its list is null or empty, or its id is zero or
            // negative, so an empty query body returns every row. Verified and FreightVerified use
            // a negative value to mean "any".
            var query = _orderRentalReportRepo.ReadOnly().Where(r => (postBody.Types == null || postBody.Types.Count == 0 || postBody.Types.Contains(r.EN_Type))
                                                                  && (postBody.Sources == null || postBody.Sources.Count == 0 || postBody.Sources.Contains(r.EN_Source))
                                                                  && (postBody.RentedFors == null || postBody.RentedFors.Count == 0 || postBody.RentedFors.Contains(r.EN_RentedFor))
                                                                       && (postBody.MarketId <= 0 || (postBody.MarketId > 0 && r.OwnerMarketId == postBody.MarketId))
                                                                       && (postBody.StoreId <= 0 || (postBody.StoreId > 0 && r.OwnerStoreId == postBody.StoreId))
                                                                       && (postBody.ShippingMethods == null || postBody.ShippingMethods.Count == 0 || postBody.ShippingMethods.Contains(r.EN_ShippingMethod))
                                                                       && (postBody.PayMethods == null || postBody.PayMethods.Count == 0 || postBody.PayMethods.Contains(r.EN_PayMethod))
                                                                       && (postBody.PaymentStatuss == null || postBody.PaymentStatuss.Count == 0 || postBody.PaymentStatuss.Contains(r.EN_PaymentStatus))
                                                                       && (postBody.CreateDateS == null || r.CreateDatetime >= postBody.CreateDateS)
                                                                       && (postBody.CreateDateE == null || r.CreateDatetime < postBody.CreateDateE.Value.AddDays(1))
                                                                       && (keyword == "" || (
                                                                                keyword.Length > 0
                                                                                && (r.OrderNum.ToLower().Contains(keyword)
                                                                                    || r.TenantName.ToLower().Contains(keyword)
                                                                                    || r.TenantPhone.ToLower().Contains(keyword)
                                                                                    || r.TenantMobile.ToLower().Contains(keyword)
                                                                                    || r.Email.ToLower().Contains(keyword)
                                                                                    || r.DeliveryCounty.ToLower().Contains(keyword.Trim().ToLower())
                                                                                    || r.DeliveryCity.ToLower().Contains(keyword.Trim().ToLower())
                                                                                    || r.DeliveryAddress.ToLower().Contains(keyword.Trim().ToLower())
                                                                                    || r.TakebackCounty.ToLower().Contains(keyword.Trim().ToLower())
                                                                                    || r.TakebackCity.ToLower().Contains(keyword.Trim().ToLower())
                                                                                    || r.TakebackAddress.ToLower().Contains(keyword.Trim().ToLower())
                                                                                    || r.InvoiceCounty.ToLower().Contains(keyword.Trim().ToLower())
                                                                                    || r.InvoiceCity.ToLower().Contains(keyword.Trim().ToLower())
                                                                                    || r.InvoiceAddress.ToLower().Contains(keyword.Trim().ToLower()))))
                                                                       && (postBody.BuyTypes == null || postBody.BuyTypes.Count == 0 || postBody.BuyTypes.Contains(r.EN_BuyType))
                                                                       && (postBody.DetailStatuss == null || postBody.DetailStatuss.Count == 0 || postBody.DetailStatuss.Contains(r.EN_DetailStatus))
                                                                       && (postBody.RentalStartDateS == null || r.StartDate >= postBody.RentalStartDateS)
                                                                       && (postBody.RentalStartDateE == null || r.StartDate < postBody.RentalStartDateE.Value.AddDays(1))
                                                                       && (postBody.RentalEndDateS == null || r.EndDate >= postBody.RentalEndDateS)
                                                                       && (postBody.RentalEndDateE == null || r.EndDate < postBody.RentalEndDateE.Value.AddDays(1))
                                                                       && (postBody.ParentCateId <= 0 || (postBody.ParentCateId > 0 && r.ParentCategoryId == postBody.ParentCateId))
                                                                       && (postBody.CategoryId <= 0 || (postBody.CategoryId > 0 && r.CategoryId == postBody.CategoryId))
                                                                       && (postBody.Verified < 0 || r.EN_Verified == postBody.Verified)
                                                                       && (postBody.FreightVerified < 0 || r.EN_FreightVerified == postBody.FreightVerified))
                                                                       .OrderBy(r => r.CreateDatetime).ThenBy(r => r.OrderMainId).ThenBy(r => r.Id);
            return query;
        }

#if RENTAL_LIST_PER_STOCK_UNIT // other version: it reads columns that VOrderRentalReport lacks; ReportService.RentalList.cs holds the built GetRentalList
        public async Task<List<Models.Report.Rental.Result.ListItem>> GetRentalList(List<VOrderRentalReport> entities)
        {
            var result = new List<Models.Report.Rental.Result.ListItem>();
            foreach (var o in entities)
            {
                var item = new Models.Report.Rental.Result.ListItem()
                {
                    Id = o.Id,
                    Type = o.EN_Type,
                    Source = o.EN_Source,
                    RentedFor = o.EN_RentedFor,
                    OrderNum = o.OrderNum,
                    OwnerMarketId = o.OwnerMarketId,
                    OwnerMarketName = o.OwnerMarketName,
                    OwnerStoreId = o.OwnerStoreId,
                    OwnerStoreName = o.OwnerStoreName,
                    ShippingMethod = o.EN_ShippingMethod,
                    PayMethod = o.EN_PayMethod,
                    PaymentStatus = o.EN_PaymentStatus,
                    TenantName = o.TenantName,
                    TenantGender = o.EN_TenantGender,
                    TenantPhone = o.TenantPhone,
                    TenantMobile = o.TenantMobile,
                    Email = o.Email,
                    ParentCategoryId = o.ParentCategoryId,
                    ParentCategoryName = o.ParentCategoryName,
                    CategoryId = o.CategoryId,
                    CategoryName = o.CategoryName,
                    OEMCode = o.OEMCode,
                    ProductCode = o.ProductCode,
                    ProductName = o.ProductName,
                    BuyType = o.EN_BuyType,
                    StartDate = o.StartDate,
                    EndDate = o.EndDate,
                    RentalPeriod = (int)((TimeSpan)(o.EndDate - o.StartDate)).TotalDays,
                    RentalUnitPrice = o.RentalUnitPrice,
                    RentalTotalPrice = o.RentalTotalPrice,
                    DeliveryFee = o.DeliveryFee,
                    TakebackFee = o.TakebackFee,
                    DetailTotalPrice = o.DetailTotalPrice,
                    TotalUnit = o.TotalUnit,
                    OrderTotalPrice = o.OrderTotalPrice,
                    ActualCost = o.ActualCost,
                    OrderActualTotalPrice = o.OrderActualTotalPrice,
                    PointDiscountPrice = o.PointDiscountPrice,
                    CouponDiscountPrice = o.CouponDiscountPrice,
                    DetailActualTotalPrice = o.DetailActualTotalPrice,
                    Principal = o.Principal,
                    DetailStatus = o.EN_DetailStatus,
                    MainStatus = o.EN_MainStatus,
                    Verified = o.EN_Verified,
                    FreightVerified = o.EN_FreightVerified,
                    CreateDatetime = o.CreateDatetime,
                    Number = 1
                };

                // Whole days between start and end, truncated. A same-day rental gives 0 and is
                // counted as 1 day below, so a 0.5-day span also becomes 1, while 1.9 days becomes
                // 1.
                item.RentalDayCount = (int)(item.EndDate - item.StartDate).TotalDays;
                if (item.RentalDayCount == 0)
                    item.RentalDayCount = 1;

                // This runs one awaited lookup per row, so export time grows with the number of
                // rows returned by the query.
                item.OrderRemark = (await _reportHelperService.GetOrderLastRemark(o.OrderMainId)).Message;


                item.TenantName = o.TenantName;


                // The address parts are concatenated without separators; a null part is treated as
                // empty by string concatenation.
                item.DeliveryAddress = o.DeliveryArea + o.DeliveryCounty + o.DeliveryCity + o.DeliveryAddress;
                item.TakebackAddress = o.TakebackArea + o.TakebackCounty + o.TakebackCity + o.TakebackAddress;
                item.InvoiceAddress = o.InvoiceArea + o.InvoiceCounty + o.InvoiceCity + o.InvoiceAddress;

                // ActualPrincipal is stored for the whole line and is divided by Qty to give a
                // per-unit value. A Qty of zero would divide by zero here, or yield infinity or
                // NaN for floating types.
                item.ActualPrincipal = o.ActualPrincipal / o.Qty; 
                item.StockStatus = o.StockEN_Status;
                item.StockSerialNumber = o.SerialNumber;
                item.StockMarketName = o.StockMarketName;
                item.StockStoreName = o.StockStoreName;
                item.Stage = o.Stage;

                // Rows with a stock are listed with their own quantity; the gap logic below only
                // applies to rows without a stock, so both kinds can appear for one order line.
                if (o.StockId > 0)
                {
                    item.Qty = o.Qty;
                    result.Add(item);
                }
                else
                {
                    // A line without an assigned stock (StockId <= 0) only reports the part of its
                    // quantity not already covered by stocked rows with the same Id in this batch.
                    // For example, Qty 3 with two stocked rows of Qty 1 each leaves a gap of 1, so
                    // one unassigned unit is listed; if the gap is zero or negative the row is
                    // dropped.
                    var stockAssignedNum = entities.Where(r => r.StockId > 0 && r.Id == o.Id)
                                                   .Sum(r => r.Qty);
                    var gapNum = o.Qty - stockAssignedNum;
                    if (gapNum > 0)
                    {
                        item.Qty = (int)gapNum;
                        result.Add(item);
                    }
                }
            }

            return result;
        }

#endif

        public List<Models.Report.Rental.Result.MarketItem> GetRentalStoreList(List<VOrderRentalReport> list)
        {
            // Rows without a store (OwnerStoreId <= 0) are excluded. Counts are rows per store
            // name grouped under each market name, not distinct orders, and stores sharing a name
            // within a market are merged.
            var result = (from o in list
                          where o.OwnerStoreId > 0
                          group o by o.OwnerMarketName into m
                          select new Models.Report.Rental.Result.MarketItem
                          {
                              Name = m.Key,
                              List = (from o in m
                                      group o by o.OwnerStoreName into g
                                      select new Models.Report.Rental.Result.StoreItem
                                      {
                                          Name = g.Key,
                                          Count = g.Count()
                                      }).OrderBy(o => o.Name).ToList()
                          }).OrderBy(o => o.Name).ToList();
            return result;
        }

        /// <summary>
        /// The query is run once, and the same entity list feeds both the detail sheet and the
        /// per-store summary, so both sheets reflect the same snapshot.
        /// </summary>
        public async Task<XSSFWorkbook> GetExportRental(Models.Report.Rental.Query postBody)
        {
            try
            {
                Debug.AppendLog("=================================== ReportController.ExportRentalList ====================================", true);
                var query = GetRentalQuery(postBody);

                // The generated SQL is logged before running, so a failing or slow export can be
                // traced to its exact query.
                Debug.AppendLog(query.ToQueryString(), false);
                Debug.AppendLog("\r\n", false);

                var entities = await query.ToListAsync();
                var workbook = new XSSFWorkbook();

                var list = await GetRentalList(entities);
                SetRentalSheet(workbook, list);

                var marketStores = GetRentalStoreList(entities);
                SetRentalRentalSheet(workbook, marketStores);

                return workbook;
            }
            catch (Exception ex)
            {
                Debug.AppendLog(ex.ToString(), true);
                // The exception is logged and rethrown unchanged, so the caller still sees the
                // original failure and stack trace.
                throw;
            }
        }
        #endregion
    }
}
