/*
 * Imports rental orders from the "Import" sheet of an uploaded Excel workbook, all inside one
 * ambient transaction. Each data row names a store, stock property numbers, a product code, a
 * rental type, a tenant and a date range. UploadOrder resolves these against users, stock and
 * products, builds a product list, and splits the date range into month-long periods. The first
 * period becomes a new order through CreateMainOrder, and each later period becomes a renewal
 * order through CreateRenewOrder chained to that first order. A final period marked as a return
 * also opens recycle orders through CreateRecycle, and any failing row rolls the whole import
 * back.
 */
using ZendeVio.Core;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using NPOI.XSSF.UserModel;
using System.Transactions;
using OrderAddress = ZendeVio.Core.Entities.OrderAddress;
using OrderDetail = ZendeVio.Core.Entities.OrderDetail;
using OrderMain = ZendeVio.Core.Entities.OrderMain;
using Stock = ZendeVio.Core.Entities.Stock;
using Store = ZendeVio.Core.Entities.Store;
using User = ZendeVio.Core.Entities.User;

namespace ZendeVio.Admin.WebApi
{
    /// <summary>
    /// Admin API controller whose only public action is UploadOrder. The private methods below are
    /// called by it in a fixed order for each spreadsheet row.
    /// </summary>
    public class TESTController : BaseApiController
    {
        /// <summary>
        /// Repositories and services used by the import. Every write and sequence call below passes
        /// the negated id of the row's store user as its last argument.
        /// </summary>
        private readonly IOrderService _orderService;
        private readonly IRepository<Store> _storeRepo;
        private readonly IRepository<User> _userRepo;
        private readonly ISysConfigService _sysConfigService;
        private readonly ISequenceService _sequenceService;
        private readonly IRepository<OrderMain> _orderMainRepo;
        private readonly IRepository<OrderAddress> _orderAddressRepo;
        private readonly IRepository<OrderDetail> _orderDetailRepo;
        private readonly IRepository<OrderDetailStock> _orderDetailStockRepo;
        private readonly IRepository<Stock> _stockRepo;
        private readonly IRepository<ProductMain> _productRepo;
        private readonly IRepository<RecycleMain> _recycleMainRepo;
        private readonly IRepository<RecycleDetail> _recycleDetailRepo;

        private readonly IStockService _stockService;
        private readonly IProductService _productService;
        private readonly string _dataDirectory;

        public TESTController(IOrderService orderService,
            IRepository<Store> storeRepo,
            IRepository<User> userRepo,
            ISysConfigService sysConfigService,
            ISequenceService sequenceService,
            IRepository<OrderMain> orderMainRepo,
            IRepository<OrderAddress> orderAddressRepo,
            IRepository<OrderDetail> orderDetailRepo,
            IRepository<OrderDetailStock> orderDetailStockRepo,
            IRepository<Stock> stockRepo,
            IRepository<ProductMain> productRepo,
            IRepository<RecycleMain> recycleMainRepo,
            IRepository<RecycleDetail> recycleDetailRepo,
            IStockService stockService,
            IProductService productService,
            IConfiguration config)
        {
            _orderService = orderService;
            _storeRepo = storeRepo;
            _userRepo = userRepo;
            _sysConfigService = sysConfigService;
            _sequenceService = sequenceService;
            _orderMainRepo = orderMainRepo;
            _orderAddressRepo = orderAddressRepo;
            _orderDetailRepo = orderDetailRepo;
            _orderDetailStockRepo = orderDetailStockRepo;
            _stockRepo = stockRepo;
            _productRepo = productRepo;
            _recycleMainRepo = recycleMainRepo;
            _recycleDetailRepo = recycleDetailRepo;
            _stockService = stockService;
            _productService = productService;
            // The DataDirectory setting is resolved to an absolute path at construction.
            // Path.GetFullPath throws on a null value, so the controller cannot be built without
            // this setting.
            _dataDirectory = Path.GetFullPath(config.GetValue<string>("DataDirectory"));
        }

        /// <summary>
        /// Returns the string "success" or the full text of the exception that stopped the import.
        /// Only a missing or zero-length upload produces a 400 response; import errors still come
        /// back as a normal string result.
        /// </summary>
        [HttpPost]
        public async Task<object> UploadOrder()
        {
            // Only the first uploaded file is read; any others are ignored.
            var file = Request.Form.Files.FirstOrDefault();
            if (file == null || file.Length == 0)
            {
                return BadRequest("請選擇檔案");
            }

            using var stream = file.OpenReadStream();
            var workbook = new XSSFWorkbook(stream);
            // GetSheet gives null when no sheet has this name. The first use of sheet is inside
            // the try, so that case ends as an error-text result rather than an unhandled
            // exception.
            var sheet = workbook.GetSheet("Import");
            var result = "success";
            try
            {
                //開始交易
                using (var tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                {
                    // TransactionScopeAsyncFlowOption.Enabled keeps the ambient transaction across
                    // the awaits below. Rows start at index 1 so row 0 acts as a header, and
                    // LastRowNum is inclusive. The i in error messages is this zero-based sheet
                    // index.
                    for (var i = 1; i <= sheet.LastRowNum; i++)
                    {
                        var row = sheet.GetRow(i);
                        // Physically missing rows come back as null and are skipped without error.
                        if (row != null)
                        {
                            #region 取出Excel資料

                            //取出:通路編號
                            if (string.IsNullOrWhiteSpace(row.GetCell(0)?.ToString()))
                            {
                                throw new Exception($"{i}, 通路編號不能為空[{row.GetCell(0)?.ToString()}]");
                            }
                            // Column 0 must parse as a long. It is both the StoreId written on the
                            // order and the key used to build the store user's Username for the
                            // lookup below.
                            if (!long.TryParse(row.GetCell(0)?.ToString(), out var storeId)) throw new Exception($"{i}, 通路編號必須是有效的數字");
                            var userObj = await _userRepo.FirstOrDefaultAsync(r => r.DeleteDatetime == null && r.Username == $"store_{storeId}@rental.example");
                            // Soft-deleted users are excluded. The found user supplies the owner
                            // store, contact fields and the audit id for every write of this row.
                            if (userObj == null) throw new Exception($"{i}, 找不到門市帳號");

                            //取出:清消廠產編
                            var propertyNos = row.GetCell(1).ToString().Trim();
                            // Column 1 holds one or more property numbers separated by '、'; a
                            // blank value is rejected.
                            if (string.IsNullOrWhiteSpace(propertyNos))
                            {
                                throw new Exception($"{i}, 清消廠產編不能為空");
                            }

                            var ltPropertyNos = propertyNos.Split('、').ToList();

                            // Contains becomes an IN query. The row fails only when no number
                            // matches, so numbers without a non-deleted stock are left out of the
                            // order without error.
                            var ltStocks = await _stockRepo.Where(r => r.DeleteDatetime == null && ltPropertyNos.Contains(r.PropertyNo)).ToListAsync();
                            if (ltStocks.Count == 0)
                            {
                                throw new Exception($"{i}, 找不到庫存[{propertyNos}]");
                            }

                            // Column 2 identifies the rented product. Its Id decides below which
                            // stocks are top-level items and which become its children.
                            var productCode = row.GetCell(2).ToString().Trim();
                            var productObj = await _productRepo.FirstOrDefaultAsync(r => r.DeleteDatetime == null && r.ProductCode == productCode);
                            if (productObj == null)
                            {
                                throw new Exception($"{i}, 找不到資產[{productCode}]");
                            }

                            // Built once per row and shared by reference with every period's
                            // InputOrderDto for this row.
                            var ltProducts = new List<productDto>();

                            //如果是訂購，則只要有一個主品項，子品項都歸在此品項
                            if (productObj.EN_ProductType == (int)Core.Enums.Product.ProductType.組合)
                            {
                                // A 組合 product gets a header entry with StockId -1 and
                                // ParentProductId -1, priced as a main item. CreateMainOrder skips
                                // stock logging for StockId -1, and stocks of other products then
                                // hang under this product.
                                ltProducts.Add(new productDto
                                {
                                    ParentProductId = -1,
                                    ProductId = productObj.Id,
                                    ProductCode = productObj.ProductCode,
                                    Name = productObj.Name,
                                    CoverImage = productObj.CoverImage,
                                    FreightTypeId = productObj.FreightTypeId,
                                    MonthlyCharge = productObj.MonthlyCharge,
                                    MonthlyCost = productObj.MonthlyCost,
                                    ConsumableFee = productObj.ConsumableFee,
                                    Deposit = productObj.Deposit,
                                    StockId = -1,
                                    PropertyNo = "",
                                    SeatWidthAttrId = null,
                                    enBuyType = Core.Enums.OrderDetail.BuyType.租借_主產品
                                });
                            }

                            foreach (var stockObj in ltStocks)
                            {
                                // Each stock's own product is loaded, and it may differ from the
                                // row's product.
                                var productObj2 = await _productRepo.FirstOrDefaultAsync(r => r.DeleteDatetime == null && r.Id == stockObj.ProductId);
                                var productObj3 = productObj2;
                                // A stock of the row's product becomes a top-level item (parent
                                // -1). A stock of any other product is attached under the row
                                // product's Id.
                                var newParentProductId = stockObj.ProductId == productObj.Id ? -1 : productObj.Id;
                                var newBuyType = Core.Enums.OrderDetail.BuyType.租借_主產品;
                                // Child entries end up with BuyType 加購. CreateMainOrder then gives
                                // them UnitPrice 0, Deposit 0 and FreightTypeId -1. Top-level
                                // entries keep 租借_主產品.
                                if (newParentProductId > 0)
                                {
                                    var ltBuyTypeIds = new List<long> { 20, 21, 22, 23, 24, 25 };
                                    if (ltBuyTypeIds.Contains(productObj3.CategoryId))
                                    {
                                        newBuyType = Core.Enums.OrderDetail.BuyType.加購;
                                    }
                                    else
                                    {
                                        newBuyType = Core.Enums.OrderDetail.BuyType.加購;
                                    }
                                }

                                // Prices and display fields come from the stock's product, while
                                // PropertyNo and SeatWidthAttrId come from the stock row itself.
                                ltProducts.Add(new productDto
                                {
                                    ParentProductId = newParentProductId,
                                    ProductId = productObj3.Id,
                                    ProductCode = productObj3.ProductCode,
                                    Name = productObj3.Name,
                                    CoverImage = productObj3.CoverImage,
                                    FreightTypeId = productObj3.FreightTypeId,
                                    MonthlyCharge = productObj3.MonthlyCharge,
                                    MonthlyCost = productObj3.MonthlyCost,
                                    ConsumableFee = productObj3.ConsumableFee,
                                    Deposit = productObj3.Deposit,
                                    StockId = stockObj.Id,
                                    PropertyNo = stockObj.PropertyNo,
                                    SeatWidthAttrId = stockObj.SeatWidthAttrId,
                                    enBuyType = newBuyType
                                });
                            }

                            // Columns 3 to 5 hold the store name, the type text that drives
                            // InputOrderDto's enum mappings, and an optional tenant name.
                            var storeName = row.GetCell(3).ToString().Trim();
                            //取出:類型
                            var rentedFor = row.GetCell(4).ToString().Trim();
                            //取出:承租人
                            var tenant = row.GetCell(5)?.ToString();
                            var isTenantEmpty = string.IsNullOrWhiteSpace(tenant);

                            //取出:起迄
                            var startDate = row.GetCell(6).DateCellValue.Value;
                            // Columns 6 and 7 must yield date values. Calling .Value on a missing
                            // one throws, which aborts the whole import.
                            var endDate = row.GetCell(7).DateCellValue.Value;
                            var remark = row.GetCell(8)?.ToString();
                            Velvevio.Debug.AppendLog($"{i}::{startDate.ToString("yyyy/MM/dd")} - {endDate.ToString("yyyy/MM/dd")} - {propertyNos} - {productObj.Name}", true);

                            // A 續租 row whose end date is already before today is pushed one month
                            // later, so it gets one more period.
                            if (endDate < DateTime.Today && rentedFor == "續租")
                            {
                                endDate = endDate.AddMonths(1);
                            }

                            // diffM counts whole months from MonthDiff, then adds one if the range
                            // still runs past the last covered day. For example, if MonthDiff
                            // yields 2 and start plus two months minus one day falls before
                            // endDate, a third period is added to cover the remaining tail.
                            var diffM = DateHelper.MonthDiff(startDate, endDate);
                            var lastDay = startDate.AddMonths(diffM).AddDays(-1);
                            if (lastDay < endDate)
                            {
                                diffM += 1;
                            }

                            //計算要分幾次
                            //若超過月份，則表示續租
                            //若不足月份，則表示為首次租借

                            OrderMain orderMainObj = null;
                            // One order is written per period. Period j runs from start plus j
                            // months to one day before start plus j+1 months.
                            for (var j = 0; j < diffM; j++)
                            {
                                var newStartDate = startDate.AddMonths(j);
                                // AddMonths clamps to month length. A period starting on day 31
                                // followed by a 30-day month therefore ends on day 29 of that
                                // month.
                                var newEndDate = newStartDate.AddMonths(1).AddDays(-1);
                                var isLastMonth = false;
                                // The period that reaches or passes endDate is clipped to endDate
                                // and flagged as the last one. Only that period reacts to a return
                                // or renewal type.
                                if (newEndDate >= endDate)
                                {
                                    isLastMonth = true;
                                    newEndDate = endDate;
                                }
									
                                // A fresh DTO is built per period, but all periods share the same
                                // product list, so every order of the row gets the same items.
                                var inputOrder = new InputOrderDto
                                {
                                    StoreId = storeId,
                                    StoreName = storeName,
                                    RentedFor = rentedFor,
                                    Tenant = tenant,
                                    StartDate = newStartDate,
                                    EndDate = newEndDate,
                                    Remark = remark,
                                    Products = ltProducts
                                };

                                Velvevio.Debug.AppendLog($"{i}::{newStartDate.ToString("yyyy/MM/dd")}-{newEndDate.ToString("yyyy/MM/dd")} ||| {isLastMonth.ToString()}, {(j == 0 ? "●Create" : "◎Renew")}", true);
                                // The first period creates the root order, which is kept in
                                // orderMainObj. Every later period passes that same root, so
                                // renewals chain to it rather than to the previous renewal.
                                if (j == 0)
                                {
                                    orderMainObj = await CreateMainOrder(inputOrder, userObj, isLastMonth);
                                }
                                else
                                {
                                    await CreateRenewOrder(inputOrder, orderMainObj, userObj, isLastMonth);
                                }
                            }
                            Velvevio.Debug.AppendLog("...................................................................................................", true);
                            orderMainObj = null;
                            #endregion
                        }
                    }
                    // Complete runs only after every row succeeds. An exception skips it, and
                    // disposing the scope rolls back all rows written so far.
                    tran.Complete();
                }
            }
            catch (Exception ex)
            {
                // The error is logged, and its full text replaces "success" as the returned value.
                Velvevio.Debug.AppendLog("匯入訂單時發生錯誤", true);
                Velvevio.Debug.AppendLog(ex.ToString(), true);
                result = ex.ToString();
            }
            finally
            {
                // The workbook is closed on both paths; the upload stream is disposed by its using
                // declaration when the method ends.
                workbook.Close();
            }

            return result;
        }

        /// <summary>
        /// Writes the first-period order for a row: header, delivery address, one detail per
        /// product entry, and stock logs and links for real stocks. It also opens a recycle order
        /// when this period ends in a return. The saved header is returned so later periods can
        /// chain to it.
        /// </summary>
        private async Task<OrderMain> CreateMainOrder(InputOrderDto input, User userObj, bool isLastMonth)
        {
            #region 新增訂單

            // The order number comes from the Order sequence.
            var orderNum = await _sequenceService.GetNum(Core.Enums.Sequence.Type.Order, -userObj.Id);
            var enStatus = Core.Enums.OrderMain.Status.使用中;
            var enDetailStatus = Core.Enums.OrderDetail.Status.使用中;
            var enRenewStatus = Core.Enums.OrderDetail.RenewStatus.未確認;
            // Only the final period reacts to the row type. A return moves the header to 待結案 and
            // the details to 轉退租. A 續租 row keeps the header 使用中 but marks the details 轉續租. Every
            // other case keeps 使用中 and 未確認.
            if (isLastMonth)
            {
                if (input.enRenewStatus == Core.Enums.OrderDetail.RenewStatus.歸還)
                {
                    enStatus = Core.Enums.OrderMain.Status.待結案;
                    enDetailStatus = Core.Enums.OrderDetail.Status.轉退租;
                    enRenewStatus = Core.Enums.OrderDetail.RenewStatus.歸還;
                }
                else if (input.enRenewStatus == Core.Enums.OrderDetail.RenewStatus.續租)
                {
                    enDetailStatus = Core.Enums.OrderDetail.Status.轉續租;
                    enRenewStatus = Core.Enums.OrderDetail.RenewStatus.續租;
                }
            }

            Velvevio.Debug.AppendLog($"●{enStatus.ToString()}, {enDetailStatus.ToString()}, {enRenewStatus.ToString()}", true);

            // Pay method, shipping method and payment status are fixed for imports. OriginalId -1
            // marks this header as a chain root, and CreateRenewOrder relies on that to find the
            // root id.
            var mainObj = new OrderMain
            {
                OrderNum = orderNum,
                OriginalId = -1,
                EN_Type = (int)Core.Enums.OrderMain.Type.一般,
                UserId = userObj.Id,
                Email = userObj.Username,
                EN_RentedFor = (int)input.enRentedFor,
                EN_PayMethod = (int)Core.Enums.OrderMain.PayMethod.月結,
                EN_ShippingMethod = (int)Core.Enums.OrderMain.ShippingMethod.到店自取及歸還,
                OwnerStoreId = userObj.StoreId,
                EN_BillType = -1,
                EN_InvoiceType = -1,
                EN_Status = (int)enStatus,
                EN_PaymentStatus = (int)Core.Enums.OrderMain.PaymentStatus.已付款,
                EN_Source = (int)Core.Enums.OrderMain.Source.匯入,
                Remark = $"整批匯入\r\n{input.Remark}"
            };

            //若為租借違反，則同一經銷單位之個人姓名共用
            if (input.enRentedFor == Core.Enums.OrderMain.RentedFor.客人租用)
            {
                // Customer rentals get "*" placeholders; the tenant name falls back to "*" when
                // column 5 was blank.
                mainObj.TenantName = input.isTenantEmpty ? "*" : input.Tenant;
                mainObj.TenantMobile = "*";
                mainObj.TenantRelation = "*";
            }
            else if (input.enRentedFor == Core.Enums.OrderMain.RentedFor.門市展示)
            {
                // Display orders copy the store user's own name and phone numbers as tenant
                // contact.
                mainObj.TenantName = userObj.Name;
                mainObj.TenantPhone = userObj.Phone;
                mainObj.TenantMobile = userObj.Mobile;
                mainObj.TenantRelation = "門市展示";
            }

            // The saved entity's Id is used as the foreign key for the address, details, stock
            // logs and recycle records below.
            var orderMainObj = await _orderMainRepo.AddAsync(mainObj, -userObj.Id);

            // The receiver falls back to "*" when no tenant was given. The pickup store is the
            // store number from column 0.
            var adrObj = new ZendeVio.Core.Models.Order.DeliveryObj
            {
                OrderId = orderMainObj.Id,
                Receiver = input.isTenantEmpty ? "*" : input.Tenant,
                Mobile = "*",
                Phone = "*",
                StoreId = input.StoreId
            };

            var ltAddress = _orderService.CreateDeliveryAddress(adrObj);
            await _orderAddressRepo.AddRangeAsync(ltAddress, -userObj.Id);

            #endregion

            #region 自取，新增訂單明細

            foreach (var productObj in input.Products)
            {
                // Only 租借_主產品 entries carry freight type, monthly price and deposit; other buy
                // types get -1, 0 and 0. ConsumableFee is copied for every entry.
                var newDetailObj = new OrderDetail
                {
                    OrderId = orderMainObj.Id,
                    OriginalId = -1,
                    ParentProductId = productObj.ParentProductId,
                    ProductId = productObj.ProductId,
                    SeatWidthAttrId = productObj.SeatWidthAttrId,
                    ProductName = productObj.Name,
                    ProductCode = productObj.ProductCode,
                    CoverImage = productObj.CoverImage,
                    FreightTypeId = productObj.enBuyType == Core.Enums.OrderDetail.BuyType.租借_主產品 ? productObj.FreightTypeId : -1,
                    EN_PeriodType = (int)Core.Enums.OrderDetail.PeriodType.月租,
                    UnitPrice = productObj.enBuyType == Core.Enums.OrderDetail.BuyType.租借_主產品 ? (int)productObj.MonthlyCharge : 0,
                    Qty = 1,
                    StartDate = input.StartDate,
                    EndDate = input.EndDate,
                    ConsumableFee = (int)productObj.ConsumableFee,
                    Deposit = productObj.enBuyType == Core.Enums.OrderDetail.BuyType.租借_主產品 ? (int)productObj.Deposit : 0,
                    DepositRefund = 0,
                    DeliveryFreightage = 0,
                    TakebackFreightage = 0,
                    EN_RenewStatus = (int)enRenewStatus,
                    EN_ShipPlace = (int)Core.Enums.OrderDetail.ShipPlace.門市,
                    EN_BuyType = (int)productObj.enBuyType,
                    IsAddedAirMattress = false,
                    EN_Status = (int)enDetailStatus,
                    Cost = 0
                };
                // Cost is set only for customer-rented main items. The decimal-to-int cast
                // truncates, so 1299.9 is stored as 1299.
                if (input.enRentedFor == Core.Enums.OrderMain.RentedFor.客人租用 && productObj.enBuyType == Core.Enums.OrderDetail.BuyType.租借_主產品)
                {
                    newDetailObj.Cost = (int)productObj.MonthlyCost;
                }
                // The saved detail's Id links the stock log and the OrderDetailStock row to this
                // line.
                var orderDetailObj = await _orderDetailRepo.AddAsync(newDetailObj, -userObj.Id);

                Velvevio.Debug.AppendLog($"{productObj.ProductCode}, {productObj.PropertyNo}", true);
                //修改庫存，若非訂購
                if (productObj.StockId != -1)
                {
                    // Entries with StockId -1 have no stock and are skipped here. Each real stock
                    // gets a log moving it to 出租中, tied to this order, detail and store, plus an
                    // OrderDetailStock row linking detail and stock.
                    var ltLogList = new List<ZendeVio.Core.Models.StockService.Input.Create>
                    {
                        new ZendeVio.Core.Models.StockService.Input.Create
                        {
                            StockId = productObj.StockId,
                            Status = (short)Core.Enums.Stock.Status.出租中,
                            Memo = "整批匯入",
                            OrderMainId = orderMainObj.Id,
                            OrderDetailId = orderDetailObj.Id,
                            StoreId = input.StoreId
                        }
                    };

                    await _stockService.CreateLog(ltLogList, -userObj.Id);

                    //新增訂單明細庫存
                    await _orderDetailStockRepo.AddAsync(new OrderDetailStock
                    {
                        OrderDetailId = orderDetailObj.Id,
                        StockId = productObj.StockId
                    }, -userObj.Id);
                }
            }
            #endregion

            //若明細狀態為已歸還，則新增回收單
            if (enDetailStatus == Core.Enums.OrderDetail.Status.轉退租)
            {
                // Only a final period with a return status reaches this call.
                await CreateRecycle(orderMainObj, userObj);
            }

            // The returned header's Id is what later periods use as their chain root.
            return orderMainObj;
        }

        /// <summary>
        /// Adds the renewal order for one later period. It copies the header, the non-回收 addresses
        /// and the details of mainObj, which is always the row's first order. It then marks that
        /// order's details as renewed, and on the final period closes every other in-use order in
        /// the chain.
        /// </summary>
        private async Task CreateRenewOrder(InputOrderDto input, OrderMain mainObj, User userObj, bool isLastMonth)
        {
            #region 新增續租單

            // The renewal number comes from the RenewOrder sequence, keyed by the root order's
            // number.
            var orderNum = await _sequenceService.GetNum(Core.Enums.Sequence.Type.RenewOrder, mainObj.OrderNum, -userObj.Id);
            var enStatus = Core.Enums.OrderMain.Status.使用中;
            var enDetailStatus = Core.Enums.OrderDetail.Status.使用中;
            var enRenewStatus = Core.Enums.OrderDetail.RenewStatus.未確認;
            // A final period stays 使用中 unless the row is a return, which gives 待結案, 轉退租 and 歸還.
            if (isLastMonth)
            {
                if (input.enRenewStatus == Core.Enums.OrderDetail.RenewStatus.歸還)
                {
                    enStatus = Core.Enums.OrderMain.Status.待結案;
                    enDetailStatus = Core.Enums.OrderDetail.Status.轉退租;
                    enRenewStatus = Core.Enums.OrderDetail.RenewStatus.歸還;
                }
            }
            else
            {
                // A non-final renewal is written already closed out as 待結案, 轉續租 and 續租, because
                // another period follows it.
                enStatus = Core.Enums.OrderMain.Status.待結案;
                enDetailStatus = Core.Enums.OrderDetail.Status.轉續租;
                enRenewStatus = Core.Enums.OrderDetail.RenewStatus.續租;
            }
            Velvevio.Debug.AppendLog($"◎{enStatus.ToString()}, {enDetailStatus.ToString()}, {enRenewStatus.ToString()}", true);
            // Header fields are copied from the root. OriginalId points to the root itself, since
            // the root's own OriginalId is -1.
            var newMainObj = new OrderMain
            {
                OrderNum = orderNum,
                OriginalId = mainObj.OriginalId == null || mainObj.OriginalId == -1 ? mainObj.Id : mainObj.OriginalId,
                EN_Type = (int)Core.Enums.OrderMain.Type.續租,
                UserId = userObj.Id,
                Email = mainObj.Email,
                EN_RentedFor = mainObj.EN_RentedFor,
                EN_PayMethod = mainObj.EN_PayMethod,
                EN_ShippingMethod = (int)Core.Enums.OrderMain.ShippingMethod.續租,
                OwnerStoreId = mainObj.OwnerStoreId,
                EN_BillType = mainObj.EN_BillType,
                EN_InvoiceType = mainObj.EN_InvoiceType,
                EN_Status = (int)enStatus,
                EN_PaymentStatus = (int)Core.Enums.OrderMain.PaymentStatus.已付款,
                EN_Source = mainObj.EN_Source,
                TenantName = mainObj.TenantName,
                TenantPhone = mainObj.TenantPhone,
                TenantMobile = mainObj.TenantMobile,
                TenantZipCode = mainObj.TenantZipCode,
                TenantCounty = mainObj.TenantCounty,
                TenantCity = mainObj.TenantCity,
                TenantAddress = mainObj.TenantAddress,
                TenantRelation = mainObj.TenantRelation,
                Remark = mainObj.Remark
            };

            var renewMainObj = await _orderMainRepo.AddAsync(newMainObj, -userObj.Id);

            //複製訂單地址
            var ltNewAddress = new List<OrderAddress>();
            // Addresses of type 回收 are not carried onto the renewal.
            var ltAddress = (await _orderService.GetOrderAddressList(mainObj.Id)).Where(o => o.EN_Type != (int)Core.Enums.OrderAddress.Type.回收).ToList();
            foreach (var addrObj in ltAddress)
            {
                var newAdrObj = new OrderAddress
                {
                    OrderId = renewMainObj.Id,

                    EN_Type = addrObj.EN_Type,
                    StoreId = addrObj.StoreId,
                    Receiver = addrObj.Receiver,
                    Mobile = addrObj.Mobile,
                    Phone = addrObj.Phone,
                    ZipCode = addrObj.ZipCode,
                    County = addrObj.County,
                    City = addrObj.City,
                    Address = addrObj.Address,
                    FreightAreaId = addrObj.FreightAreaId
                };

                ltNewAddress.Add(newAdrObj);
            }

            // The copied addresses are all written in one range call.
            await _orderAddressRepo.AddRangeAsync(ltNewAddress, -userObj.Id);

            //複製訂單明細
            var ltDetailAll = await _orderDetailRepo.Where(r => r.OrderId == mainObj.Id && r.DeleteDatetime == null).ToListAsync();
            // Each root detail is copied with the new period dates. ConsumableFee, Deposit and
            // freight charges on delivery are reset to 0, and Cost is kept only for customer
            // rentals. OriginalId points to the root detail.
            foreach (var detailObj in ltDetailAll)
            {
                await _orderDetailRepo.AddAsync(new OrderDetail
                {
                    OrderId = renewMainObj.Id,
                    OriginalId = detailObj.OriginalId == -1 ? detailObj.Id : detailObj.OriginalId,
                    ParentProductId = detailObj.ParentProductId,
                    ProductId = detailObj.ProductId,
                    ProductCode = detailObj.ProductCode,
                    ProductName = detailObj.ProductName,
                    CoverImage = detailObj.CoverImage,
                    FreightTypeId = detailObj.FreightTypeId,
                    EN_PeriodType = detailObj.EN_PeriodType,
                    UnitPrice = detailObj.UnitPrice,
                    Qty = detailObj.Qty,
                    StartDate = input.StartDate,
                    EndDate = input.EndDate,
                    ConsumableFee = 0,
                    Deposit = 0,
                    DepositRefund = 0,
                    DeliveryFreightage = 0,
                    TakebackFreightage = detailObj.TakebackFreightage,
                    EN_Status = (int)enDetailStatus,
                    EN_RenewStatus = (int)enRenewStatus,
                    EN_ShipPlace = detailObj.EN_ShipPlace,
                    EN_BuyType = detailObj.EN_BuyType,
                    SeatWidthAttrId = detailObj.SeatWidthAttrId,
                    Cost = input.enRentedFor == Core.Enums.OrderMain.RentedFor.客人租用 ? detailObj.Cost : 0
                }, -userObj.Id);

                //更新舊明細
                detailObj.EN_Status = (int)Core.Enums.OrderDetail.Status.轉續租;
                // The root's details are marked as renewed after each copy, so each later period
                // marks them again.
                detailObj.EN_RenewStatus = (int)Core.Enums.OrderDetail.RenewStatus.續租;
            }

            // The status changes made in the loop are persisted here in one call.
            await _orderDetailRepo.UpdateRangeAsync(ltDetailAll, -userObj.Id);

            //檢查，若全部歸還，則更新狀態
            var query = _orderDetailRepo.ReadOnly().Where(r => r.OrderId == mainObj.Id && r.DeleteDatetime == null && r.EN_Status == (int)Core.Enums.OrderDetail.Status.使用中);
            // Counts the root's details still 使用中. When none remain, the root header is moved to
            // 待結案.
            var inUseCount = await query.CountAsync();
            if (inUseCount == 0)
            {
                mainObj.EN_Status = (int)Core.Enums.OrderMain.Status.待結案;
                await _orderMainRepo.UpdateAsync(mainObj, -userObj.Id);
            }

            if (isLastMonth)
            {
                //更新其他在用的主單與明細
                var ltInUseMainAll = await _orderMainRepo.Where(r => r.Id != renewMainObj.Id && (r.Id == mainObj.Id || r.OriginalId == mainObj.Id) && r.DeleteDatetime == null && r.EN_Status == (int)Core.Enums.OrderMain.Status.使用中).ToListAsync();
                // The id list becomes an IN query, so an empty list matches no details.
                var ltInUseDetail = await _orderDetailRepo.Where(r => ltInUseMainAll.Select(x => x.Id).Contains(r.OrderId) && r.DeleteDatetime == null && r.EN_Status == (int)Core.Enums.OrderDetail.Status.使用中).ToListAsync();
                // Their in-use details are marked 轉續租 and 續租 before being saved.
                ltInUseDetail.ForEach(d =>
                {
                    d.EN_Status = (int)Core.Enums.OrderDetail.Status.轉續租;
                    d.EN_RenewStatus = (int)Core.Enums.OrderDetail.RenewStatus.續租;
                });
                await _orderDetailRepo.UpdateRangeAsync(ltInUseDetail, -userObj.Id);
                // The gathered headers are then closed out as 待結案.
                ltInUseMainAll.ForEach(o =>
                {
                    o.EN_Status = (int)Core.Enums.OrderMain.Status.待結案;
                });
                await _orderMainRepo.UpdateRangeAsync(ltInUseMainAll, -userObj.Id);
            }

            #endregion

            //若明細狀態為已歸還，則新增回收單
            if (enDetailStatus == Core.Enums.OrderDetail.Status.轉退租)
            {
                // Only a final-period return reaches this call, and the recycle is attached to the
                // renewal order rather than the root.
                await CreateRecycle(renewMainObj, userObj);
            }
        }

        /// <summary>
        /// Opens recycle orders for an order's details, splitting bed items from other items by
        /// freight type. Details are then written only for products flagged for recovery.
        /// </summary>
        private async Task CreateRecycle(OrderMain mainObj, User userObj)
        {
            //檢查回收中的品項，是否需回收
            var ltOrderDetails = await _orderDetailRepo.Where(r => r.OrderId == mainObj.Id && r.DeleteDatetime == null).ToListAsync();
            // Products are fetched in one call for all detail product ids, scoped to the user's
            // store.
            var ltProductAll = await _productService.GetList(ltOrderDetails.Select(x => x.ProductId).ToList(), userObj.StoreId);
            // The configured bed freight type decides which details go on the bed recycle order.
            var bedFreightTypeId = await _sysConfigService.GetBedFreightTypeId();

            RecycleMain recycleMain = null;
            // A general recycle header is created when any detail has a non-bed freight type. This
            // happens before recovery flags are checked, so the header can end up with no detail
            // lines.
            if (ltOrderDetails.Any(o => o.FreightTypeId != bedFreightTypeId))
            {
                var recycleNum = await _sequenceService.GetNum(Core.Enums.Sequence.Type.Recycle, -userObj.Id);
                recycleMain = new RecycleMain
                {
                    EN_Type = (int)Core.Enums.Recycle.Type.租賃,
                    OrderMainId = mainObj.Id,
                    RecycleNum = recycleNum,
                    ApplyDate = DateTime.Today,
                    EN_Status = (int)Core.Enums.Recycle.Status.待回收,
                    Is_CarryBed = 0,
                    FreightTypeId = -1,
                    FreightAreaId = -1,
                    Memo = $@"不續組，歸還"
                };
                recycleMain = await _recycleMainRepo.AddAsync(recycleMain, -userObj.Id);
            }

            RecycleMain recycleMainForBed = null;
            // A separate header with Is_CarryBed 1 and its own sequence number is created when any
            // detail has the bed freight type.
            if (ltOrderDetails.Any(o => o.FreightTypeId == bedFreightTypeId))
            {
                var recycleNum = await _sequenceService.GetNum(Core.Enums.Sequence.Type.Recycle, -userObj.Id);
                recycleMainForBed = new RecycleMain
                {
                    EN_Type = (int)Core.Enums.Recycle.Type.租賃,
                    OrderMainId = mainObj.Id,
                    RecycleNum = recycleNum,
                    ApplyDate = DateTime.Today,
                    EN_Status = (int)Core.Enums.Recycle.Status.待回收,
                    Is_CarryBed = 1,
                    FreightTypeId = -1,
                    FreightAreaId = -1,
                    Memo = $@"不續組，歸還"
                };
                recycleMainForBed = await _recycleMainRepo.AddAsync(recycleMainForBed, -userObj.Id);
            }

            foreach (var detailObj in ltOrderDetails)
            {
                //取出明細品項，並檢查是否需回收
                var productObj = ltProductAll.FirstOrDefault(o => o.Id == detailObj.ProductId);
                // Details whose product is missing from the fetched list, or whose EN_Recovery is
                // not 1, get no recycle line.
                if (productObj != null && productObj.EN_Recovery == 1)
                {
                    var newRecycleId = -1L;
                    // Routing uses the same freight-type test as the header creation. The Any
                    // checks above ensure the matching header exists, so the throws below act only
                    // as guards.
                    if (detailObj.FreightTypeId == bedFreightTypeId)
                    {
                        if (recycleMainForBed == null)
                        {
                            Velvevio.Debug.AppendLog("品項為床，但無床的回收單!", true);
                            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotExistProduct);
                        }
                        newRecycleId = recycleMainForBed.Id;
                    }
                    else
                    {
                        if (recycleMain == null)
                        {
                            Velvevio.Debug.AppendLog("品項為一般品，但無一般品的出貨單!", true);
                            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotExistProduct);
                        }
                        newRecycleId = recycleMain.Id;
                    }

                    // The recycle line points at the root detail through OriginalId, or at the
                    // detail itself when it is a root.
                    await _recycleDetailRepo.AddAsync(new RecycleDetail
                    {
                        RecycleId = newRecycleId,
                        OrderDetailId = detailObj.OriginalId == -1 ? detailObj.Id : detailObj.OriginalId,
                        ParentProductId = detailObj.ParentProductId,
                        ProductId = detailObj.ProductId,
                        Qty = detailObj.Qty
                    }, -userObj.Id);
                }
            }
        }

        /// <summary>
        /// Per-period input built from one spreadsheet row. The derived properties turn the
        /// free-text type column into the enums that the order writers branch on.
        /// </summary>
        class InputOrderDto
        {
            public long StoreId { get; set; }
            public string StoreName { get; set; }
            public string RentedFor { get; set; }
            public string Tenant { get; set; }
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
            public string Remark { get; set; }
            /// <summary>
            /// True for null, empty or whitespace-only tenant text; it drives the "*" fallbacks.
            /// </summary>
            public bool isTenantEmpty
            {
                get
                {
                    return string.IsNullOrWhiteSpace(Tenant);
                }
            }
            /// <summary>
            /// Only the exact text "展示" maps to 門市展示. Any other value, including "續租" or "歸還", maps
            /// to 客人租用.
            /// </summary>
            public Core.Enums.OrderMain.RentedFor enRentedFor
            {
                get
                {
                    if (RentedFor == "展示")
                    {
                        return Core.Enums.OrderMain.RentedFor.門市展示;
                    }
                    return Core.Enums.OrderMain.RentedFor.客人租用;
                }
            }
            /// <summary>
            /// "續租" maps to 續租, and "歸還" or "退租" map to 歸還. Any other text stays 未確認, which leaves
            /// the final period 使用中.
            /// </summary>
            public Core.Enums.OrderDetail.RenewStatus enRenewStatus
            {
                get
                {
                    //將新租設為 0，因新租不可能再匯入
                    var reVal = Core.Enums.OrderDetail.RenewStatus.未確認;
                    if (RentedFor == "續租")
                    {
                        reVal = Core.Enums.OrderDetail.RenewStatus.續租;
                    }
                    else if (RentedFor == "歸還" || RentedFor == "退租")
                    {
                        reVal = Core.Enums.OrderDetail.RenewStatus.歸還;
                    }

                    return reVal;
                }
            }
            /// <summary>
            /// The UploadOrder loop assigns the row's shared list, replacing this empty default.
            /// </summary>
            public List<productDto> Products { get; set; } = new List<productDto>();
        }

        /// <summary>
        /// One product line of a row, built either from a stock or as a 組合 header.
        /// </summary>
        class productDto
        {
            /// <summary>
            /// A value of -1 marks an entry without stock, so no stock log or OrderDetailStock row
            /// is written for it.
            /// </summary>
            public long StockId { get; set; }
            /// <summary>
            /// A value of -1 marks a top-level item; otherwise it holds the row product's Id.
            /// </summary>
            public long ParentProductId { get; set; }
            public long ProductId { get; set; }
            public long? SeatWidthAttrId { get; set; }
            public string PropertyNo { get; set; }
            public string ProductCode { get; set; }
            public string Name { get; set; }
            public string CoverImage { get; set; }
            public long FreightTypeId { get; set; }
            public decimal MonthlyCharge { get; set; }
            public decimal MonthlyCost { get; set; }
            public decimal ConsumableFee { get; set; }
            public decimal Deposit { get; set; }
            /// <summary>
            /// Decides whether the entry is priced as a main item (租借_主產品) or written with zero
            /// price, deposit and freight type.
            /// </summary>
            public Core.Enums.OrderDetail.BuyType enBuyType { get; set; }
        }
    }
}
