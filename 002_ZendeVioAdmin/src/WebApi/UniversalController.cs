/*
 * Serves the admin front end's lookup and dashboard data: enum value lists, configured text,
 * reference tables such as post codes, markets, stores, members and categories, file and image
 * upload, QR and barcode generation, the navigation menu, grouped shortcuts and pending-work
 * counts. Most actions pass one repository query or service call straight through, leaving out
 * rows that have a DeleteDatetime where the query filters on it. GetMenuTrees loads every live
 * menu row once and hands that list to the recursive BuildMenuTree, and both run each node through
 * IsAuth so the tree keeps only what the caller's roles allow. GetShortcut builds fixed shortcut
 * groups from the same IsAuth checks, and GetOrderCount returns counts under Name keys, several of
 * which equal the name fields of those shortcuts. Apart from the injected services and the upload
 * directory resolved once in the constructor, no state is shared between actions.
 */
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.Universal.Output;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Member = ZendeVio.Core.Entities.Member;
using Store = ZendeVio.Core.Entities.Store;
namespace ZendeVio.Admin.WebApi
{
    using Enums = ZendeVio.Core.Enums;

    /// <summary>
    /// Every action in this controller is open to any signed-in user (the Login code). IsAuth
    /// below then narrows the menu and shortcut output further by role.
    /// </summary>
    [AdminAuthorizeFilter(Enums.Auth.Code.Login)]
    public class UniversalController : BaseApiController
    {
        /// <summary>
        /// The repositories are used only for queries in this controller (ReadOnly,
        /// FirstOrDefaultAsync and counts); nothing is written through them here.
        /// </summary>
        private readonly IAdminService _adminService;
        private readonly IRepository<SysMenu> _sysMenuRepo;
        private readonly IRepository<Member> _memberRepo;
        private readonly IRepository<PostCode> _postCodeRepo;
        private readonly IRepository<Market> _marketRepo;
        private readonly IRepository<Store> _storeRepo;
        private readonly IRepository<MemberAuth> _memberAuthRepo;
        private readonly IRepository<GroupAuth> _groupAuthRepo;
        private readonly IRepository<ProductCategory> _categoryRepo;
        private readonly IRepository<OrderMain> _orderMainRepo;
        private readonly IRepository<OrderDetail> _orderDetailRepo;
        private readonly IRepository<PackingMain> _packingMainRepo;
        private readonly IRepository<RecycleMain> _recycleMainRepo;
        private readonly IRepository<RecycleDetail> _recycleDetailRepo;
        private readonly IRepository<RecycleDetailStock> _recycleDetailStockRepo;
        private readonly IRepository<Stock> _stockRepo;
        private readonly IRepository<OemStock> _oemStockRepo;
        private readonly IRepository<User> _userRepo;
        private readonly IRepository<VRecycleQcList> _recycleQcListRepo;
        private readonly IRepository<VPendingStock> _pendingStockRepo;
        private readonly ISysConfigService _sysConfigService;
        private readonly IFreightService _freightService;
        private readonly IProductService _productService;
        private readonly IOemService _oemService;
        private readonly IOemStockService _oemStockService;
        private readonly IStockService _stockService;
        /// <summary>
        /// Absolute upload root, resolved once at construction and handed to both upload helpers.
        /// </summary>
        private readonly string _uploadDirectory;
        public UniversalController(
            IAdminService adminService,
            IRepository<SysMenu> sysMenuRepo,
            IRepository<Member> memberRepo,
            IRepository<PostCode> postCodeRepo,
            IRepository<Market> marketRepo,
            IRepository<Store> storeRepo,
            IRepository<MemberAuth> memberAuthRepo,
            IRepository<GroupAuth> groupAuthRepo,
            IRepository<ProductCategory> categoryRepo,
            IRepository<OrderMain> orderMainRepo,
            IRepository<OrderDetail> orderDetailRepo,
            IRepository<PackingMain> packingMainRepo,
            IRepository<RecycleMain> recycleMainRepo,
            IRepository<RecycleDetail> recycleDetailRepo,
            IRepository<RecycleDetailStock> recycleDetailStockRepo,
            IRepository<Stock> stockRepo,
            IRepository<OemStock> oemStockRepo,
            IRepository<User> userRepo,
            IRepository<VRecycleQcList> recycleQcListRepo,
            IRepository<VPendingStock> pendingStockRepo,
            ISysConfigService sysConfigService,
            IFreightService freightService,
            IProductService productService,
            IOemService oemService,
            IOemStockService oemStockService,
            IStockService stockService,
            IConfiguration config)
        {
            _adminService = adminService;
            _sysMenuRepo = sysMenuRepo;
            _memberRepo = memberRepo;
            _postCodeRepo = postCodeRepo;
            _marketRepo = marketRepo;
            _storeRepo = storeRepo;
            _memberAuthRepo = memberAuthRepo;
            _groupAuthRepo = groupAuthRepo;
            _categoryRepo = categoryRepo;
            _orderMainRepo = orderMainRepo;
            _orderDetailRepo = orderDetailRepo;
            _packingMainRepo = packingMainRepo;
            _recycleMainRepo = recycleMainRepo;
            _recycleDetailRepo = recycleDetailRepo;
            _recycleDetailStockRepo = recycleDetailStockRepo;
            _stockRepo = stockRepo;
            _oemStockRepo = oemStockRepo;
            _userRepo = userRepo;
            _recycleQcListRepo = recycleQcListRepo;
            _pendingStockRepo = pendingStockRepo;
            _sysConfigService = sysConfigService;
            _freightService = freightService;
            _productService = productService;
            _oemService = oemService;
            _oemStockService = oemStockService;
            _stockService = stockService;
            // GetFullPath turns a relative UploadDirectory setting into an absolute path against
            // the process's current directory; if the setting is missing, GetValue returns null
            // and GetFullPath throws, so the controller cannot be created.
            _uploadDirectory = Path.GetFullPath(config.GetValue<string>("UploadDirectory"));
        }
        /// <summary>
        /// Role gate shared by the menu tree and the shortcut list; it reads the claims principal
        /// of the current request, so the answer differs per caller while the menu and shortcut
        /// data stay the same.
        /// </summary>
        private bool IsAuth(Enums.Auth.Code auth)
        {
            // There is no user: always false. NotLogin and Login pass for any user, and a
            // 系統管理員 passes every code. Otherwise the user must hold a role whose name is
            // exactly the enum member name, such as "輔具_庫存管理".
            return HttpContext?.User != null && (auth == Enums.Auth.Code.NotLogin || auth == Enums.Auth.Code.Login || HttpContext.User.IsInRole(Enums.Auth.Code.系統管理員.ToString()) || HttpContext.User.IsInRole(auth.ToString()));
        }
        /// <summary>
        /// Returns only the top-level nodes the caller may see, each with its filtered Children and
        /// its TreeLevel set by BuildMenuTree; hidden branches are absent from the output rather
        /// than flagged.
        /// </summary>
        [HttpGet]
        public async Task<object> GetMenuTrees()
        {
            // One query loads all live menu rows and the tree is then built in memory from this
            // list, so a row whose ParentFolder names a deleted or missing row is never reached
            // from a root and never shown.
            var lt = await _sysMenuRepo.ReadOnly().Where(r => r.DeleteDatetime == null)
                .Select(r => new GetMenus
                {
                    Id = r.Id,
                    Type = r.Type,
                    Name = r.Name,
                    ParentFolder = r.ParentFolder,
                    Link = r.Link,
                    Target = r.Target,
                    Sort = r.Sort,
                    AuthId = r.AuthId,
                    Children = new List<GetMenus>()
                }).ToListAsync();
            var ltpull = new List<GetMenus>();
            // Roots are rows with ParentFolder 0; siblings are ordered by Sort and then Name here
            // and in BuildMenuTree, so equal Sort values fall back to alphabetical order.
            List<GetMenus> ltRootNodes = lt.Where(o => o.ParentFolder == 0).OrderBy(o => o.Sort).ThenBy(o => o.Name).ToList();
            foreach (var n in ltRootNodes)
            {
                // The subtree is built and filtered before this root's own role is checked, so the
                // child count tested below already reflects only what the caller may see.
                var pull = BuildMenuTree(lt, n, 1);
                // AuthId is turned into its text and parsed back as an Auth.Code. A number with no
                // named member still parses, but its ToString is then the number itself. Such a
                // menu is therefore visible only to 系統管理員 or to a role named after that
                // number.
                var auth = (Enums.Auth.Code)Enum.Parse(typeof(Enums.Auth.Code), pull.AuthId.ToString());
                if (IsAuth(auth))
                {
                    // A folder is kept only if at least one child survived, while a link needs no
                    // children. Example: a folder whose two links both need roles the caller lacks
                    // comes back with empty Children and is dropped, and a folder holding only
                    // such a folder is dropped too, because the inner one was removed first.
                    if (pull.Type == "folder")
                    {
                        if (pull.Children != null && pull.Children.Count > 0)
                            ltpull.Add(pull);
                    }
                    else
                        ltpull.Add(pull);
                }
            }
            return ltpull;
        }
        /// <summary>
        /// Fills in one node in place and returns that same object, so the GetMenus items in lt are
        /// changed as the tree is built. Each call scans the whole list for children, so the work
        /// grows with the number of nodes times the number of rows.
        /// </summary>
        private GetMenus BuildMenuTree(List<GetMenus> lt, GetMenus oRoot, int treelevel)
        {
            var o = oRoot;
            // Roots get level 1 and each step down adds one, so a link inside a root folder has
            // TreeLevel 2.
            o.TreeLevel = treelevel;
            // Children is reset before filling, so a node ends up holding only the children that
            // pass the checks below.
            o.Children = new List<GetMenus>();
            var ltChild = lt.Where(o => o.ParentFolder == oRoot.Id).OrderBy(o => o.Sort).ThenBy(o => o.Name).ToList();
            if (ltChild.Count > 0)
            {
                foreach (var c in ltChild)
                {
                    var pull = BuildMenuTree(lt, c, treelevel + 1);
                    var auth = (Enums.Auth.Code)Enum.Parse(typeof(Enums.Auth.Code), pull.AuthId.ToString());
                    // Same rule as for roots: the role check comes first, then folders left with
                    // no children are skipped.
                    if (IsAuth(auth))
                    {
                        if (pull.Type == "folder")
                        {
                            if (pull.Children != null && pull.Children.Count > 0)
                                o.Children.Add(pull);
                        }
                        else
                            o.Children.Add(pull);
                    }
                }
            }
            return o;
        }

        /// <summary>
        /// Lists the Auth.Code values through EnumHelper; these are the codes that menu AuthId
        /// values are parsed into and that IsAuth compares with role names.
        /// </summary>
        [HttpGet]
        public object GetAuthCode()
        {
            return EnumHelper<Enums.Auth.Code>.EnumToList();
        }
        [HttpGet]
        public async Task<object> GetPostCode()
        {
            // Only rows without a DeleteDatetime are returned, ordered by Sort then Zip, and only
            // Id, Zip and Name reach the caller.
            return await _postCodeRepo.ReadOnly().Where(r => r.DeleteDatetime == null)
                .OrderBy(o => o.Sort).ThenBy(o => o.Zip)
                .Select(r => new { r.Id, r.Zip, r.Name })
                .ToListAsync();
        }
        [HttpGet]
        public async Task<List<string>> GetServiceCounty()
        {
            var items = await _sysConfigService.GetServiceCounty();
            return items;
        }
        [HttpGet]
        public async Task<object> GetStockPrintConfig()
        {
            // The two settings are read one after the other, and the anonymous object's property
            // names become the response keys, so renaming comapny or phone changes what callers
            // receive.
            var comapny = await _sysConfigService.GetStockPrintConfig_Company();
            var phone = await _sysConfigService.GetStockPrintConfig_Phone();
            return new { comapny, phone };
        }
        /// <summary>
        /// This and the contract, packing and recycle title endpoints below each return one
        /// configured string from ISysConfigService unchanged.
        /// </summary>
        [HttpGet]
        public async Task<string> GetContractCustomerLessor()
        {
            return await _sysConfigService.GetContractCustomerLessor();
        }
        [HttpGet]
        public async Task<string> GetContractStoreSupplier()
        {
            return await _sysConfigService.GetContractStoreSupplier();
        }
        [HttpGet]
        public async Task<string> GetPackingTitle()
        {
            return await _sysConfigService.GetPackingTitle();
        }
        [HttpGet]
        public async Task<string> GetRecycleTitle()
        {
            return await _sysConfigService.GetRecycleTitle();
        }
        [HttpGet]
        public async Task<List<ZendeVio.Core.Models.FreightArea.Output>> GetFreightAreas()
        {
            return await _freightService.GetFreightAreas();
        }

        [HttpGet]
        public async Task<object> GetMarket()
        {
            // Higher Status values sort first, then Name, with Id breaking ties between markets of
            // the same name.
            return await _marketRepo.ReadOnly().Where(r => r.DeleteDatetime == null)
                .OrderByDescending(o => o.Status).ThenBy(o => o.Name).ThenBy(o => o.Id)
                .Select(r => new { r.Id, r.Name, r.Status })
                .ToListAsync();
        }

        /// <summary>
        /// Market invoice and bill types come from Enums.Market, a separate set from the
        /// Enums.OrderMain InvoiceType and BillType served further down.
        /// </summary>
        [HttpGet]
        public object GetMarketInvoiceType()
        {
            return EnumHelper<Enums.Market.InvoiceType>.EnumToList();
        }

        [HttpGet]
        public object GetMarketBillType()
        {
            return EnumHelper<Enums.Market.BillType>.EnumToList();
        }

        [HttpGet]
        public async Task<object> GetStore()
        {
            // Each store carries its MarketId so the client can relate it to a market from
            // GetMarket; sorting is by descending Status, then ShortName.
            return await _storeRepo.ReadOnly().Where(r => r.DeleteDatetime == null)
                .OrderByDescending(o => o.Status).ThenBy(o => o.ShortName)
                .Select(r => new { r.Id, r.Name, r.ShortName, r.MarketId, r.Status })
                .ToListAsync();
        }

        [HttpGet]
        public async Task<object> GetMember()
        {
            // Markets and stores are loaded with no DeleteDatetime filter, so a member still gets
            // the name of a market that has since been deleted.
            var markets = await _marketRepo.ReadOnly().ToListAsync();
            var ltStore = await _storeRepo.ReadOnly().ToListAsync();
            var ltMember = await _memberRepo.ReadOnly().Where(r => r.DeleteDatetime == null)
                .OrderBy(o => o.Name).ThenBy(o => o.Id)
                .ToListAsync();
            var ltRes = new List<Models.Universal.Output.Member>();
            foreach (var entity in ltMember)
            {
                var item = new Models.Universal.Output.Member();
                ConvertHelper.Reflection(item, entity);
                // Market lookup is a linear search in memory for each member; a MarketId with no
                // matching market leaves MarketName at its default.
                var market = markets.FirstOrDefault(o => o.Id == entity.MarketId);
                if (market != null)
                    item.MarketName = market.Name;
                ltRes.Add(item);
            }
            return ltRes;
        }

        [HttpGet]
        public object GetAdvertisementPosition()
        {
            return EnumHelper<Enums.Advertisement.Position>.EnumToList();
        }
        [HttpGet]
        public async Task<object> GetParentCategory()
        {
            // A top-level category is one whose ParentId is either null or -1; both forms are
            // accepted, and the projected rows are ordered by Sort then Id.
            return await _categoryRepo.ReadOnly().Where(r => r.DeleteDatetime == null && (r.ParentId == null || r.ParentId == (long?)-1))
                .Select(r => new { r.Id, r.Sort, r.Name, r.ImgSrc, r.Status })
                .OrderBy(o => o.Sort).ThenBy(o => o.Id).ToListAsync();
        }
        [HttpGet]
        public async Task<object> GetProductCategory()
        {
            // All live categories, parents and children together, grouped by ParentId and ordered
            // by Sort and Id within each parent, so the client can nest them.
            return await _categoryRepo.ReadOnly().Where(r => r.DeleteDatetime == null)
                .Select(r => new { r.ParentId, r.Id, r.Sort, r.Name, r.ImgSrc, r.Status })
                .OrderBy(o => o.ParentId).ThenBy(o => o.Sort).ThenBy(o => o.Id)
                .ToListAsync();
        }
        [HttpGet]
        public object GetAttributesType()
        {
            return EnumHelper<Enums.ProductAttributes.Type>.EnumToList();
        }
        [HttpGet]
        public object GetProductType()
        {
            return EnumHelper<Enums.Product.ProductType>.EnumToList();
        }
        [HttpGet]
        public object GetStockStatus()
        {
            // The service result is cast to List<object>; any other runtime type makes the cast
            // throw InvalidCastException instead of returning data.
            return (List<object>)_stockService.StockStatus();
        }
        [HttpGet]
        public object GetOemStockStatus()
        {
            // Same cast as GetStockStatus, applied to the OEM stock status list.
            return (List<object>)_oemStockService.OemStockStatus();
        }
        [HttpGet]
        public object GetOemStockEventType()
        {
            return EnumHelper<Enums.Oem.Stock.EventType>.EnumToList();
        }
        [HttpGet]
        public object GetStockRepairingStatus()
        {
            return EnumHelper<Enums.Stock.RepairingStatus>.EnumToList();
        }
        /// <summary>
        /// Each endpoint in this run returns one enum through EnumHelper.EnumToList; they differ
        /// only in the enum type.
        /// </summary>
        [HttpGet]
        public object GetOrderMainType()
        {
            return EnumHelper<Enums.OrderMain.Type>.EnumToList();
        }
        [HttpGet]
        public object GetOrderMainPayMethod()
        {
            return EnumHelper<Enums.OrderMain.PayMethod>.EnumToList();
        }
        [HttpGet]
        public object GetRentedFor()
        {
            return EnumHelper<Enums.OrderMain.RentedFor>.EnumToList();
        }
        [HttpGet]
        public object GetShippingMethod()
        {
            return EnumHelper<Enums.OrderMain.ShippingMethod>.EnumToList();
        }
        [HttpGet]
        public object GetOrderMainStatus()
        {
            return EnumHelper<Enums.OrderMain.Status>.EnumToList();
        }
        [HttpGet]
        public object GetPaymentStatus()
        {
            return EnumHelper<Enums.OrderMain.PaymentStatus>.EnumToList();
        }
        [HttpGet]
        public object GetOrderSource()
        {
            return EnumHelper<Enums.OrderMain.Source>.EnumToList();
        }
        [HttpGet]
        public object GetBillType()
        {
            return EnumHelper<Enums.OrderMain.BillType>.EnumToList();
        }
        [HttpGet]
        public object GetInvoiceType()
        {
            return EnumHelper<Enums.OrderMain.InvoiceType>.EnumToList();
        }
        [HttpGet]
        public object GetPeriodType()
        {
            return EnumHelper<Enums.OrderDetail.PeriodType>.EnumToList();
        }
        [HttpGet]
        public object GetOrderDetailStatus()
        {
            return EnumHelper<Enums.OrderDetail.Status>.EnumToList();
        }
        [HttpGet]
        public object GetOtherShippingMethod()
        {
            return EnumHelper<Enums.OrderOther.ShippingMethod>.EnumToList();
        }
        [HttpGet]
        public object GetVerified()
        {
            return EnumHelper<Enums.Report.Verified>.EnumToList();
        }
        [HttpGet]
        public object GetBuyType()
        {
            return EnumHelper<Enums.OrderDetail.BuyType>.EnumToList();
        }
        [HttpGet]
        public object GetOrderOtherType()
        {
            return EnumHelper<Enums.OrderOther.Type>.EnumToList();
        }
        [HttpGet]
        public object GetOrderOtherBillingTarget()
        {
            return EnumHelper<Enums.OrderOther.BillingTarget>.EnumToList();
        }
        [HttpGet]
        public object GetPackingType()
        {
            return EnumHelper<Enums.Packing.Type>.EnumToList();
        }
        [HttpGet]
        public object GetPackingStatus()
        {
            return EnumHelper<Enums.Packing.Status>.EnumToList();
        }
        [HttpGet]
        public object GetRecycleStatus()
        {
            return EnumHelper<Enums.Recycle.Status>.EnumToList();
        }
        [HttpGet]
        public object GetRecycleType()
        {
            return EnumHelper<Enums.Recycle.Type>.EnumToList();
        }
        [HttpGet]
        public object GetChargeType()
        {
            return EnumHelper<Enums.Oem.ChargeType>.EnumToList();
        }
        [HttpGet]
        public async Task<List<ZendeVio.Core.Models.ProductAttributes.ListItem>> GetltSeatWidthAttrs()
        {
            // Seat width options come from the product service for the 座寬 attribute type, while
            // the OEM variant below asks the OEM service for the 代工_尺寸 type.
            return await _productService.GetltAttributes(Enums.ProductAttributes.Type.座寬);
        }
        [HttpGet]
        public async Task<List<ZendeVio.Core.Models.ProductAttributes.ListItem>> GetOemltSeatWidthAttrs()
        {
            return await _oemService.GetltAttributes(Enums.ProductAttributes.Type.代工_尺寸);
        }
        [HttpGet]
        public object GetUserType()
        {
            return EnumHelper<Enums.User.Type>.EnumToList();
        }


        [HttpPost]
        public object UploadImage()
        {
            // The helper reads the uploaded content from the current Request itself, so the action
            // takes no parameters, and it is given the directory resolved at construction.
            return FileHelper._UploadImage(null, null, 90, Request, _uploadDirectory);
        }
        [HttpPost]
        public async Task<object> UploadFile()
        {
            // The result of _UploadFile is cast to Task<object> before it is awaited; if the
            // helper returns a different type, the cast throws InvalidCastException.
            return await (Task<object>)FileHelper._UploadFile(Request, _uploadDirectory);
        }

        [HttpPost]
        public object GetQRCode([FromBody] QRCodeHelper.Models.PostData postData)
        {
            // Only the url field of the posted body is used.
            return QRCodeHelper.GetQRCode(postData.url);
        }
        [HttpPost]
        public object GetBarcode([FromBody] BarCodeHelper.Models.PostData postData)
        {
            // Text, the label flag, font size, width and height are passed straight through in the
            // helper's parameter order.
            return BarCodeHelper.GetBarCode(postData.txt,postData.showTxt, postData.fontSize, postData.width, postData.height);
        }

        /// <summary>
        /// Builds four fixed groups, each added only when at least one entry passes IsAuth. A 系統管理員
        /// passes every check and gets all 27 entries: 3 under 輔具管理, 6 under 訂單, 11 under 代工清消收送
        /// and 7 under 報表. A caller with no matching role gets an empty list.
        /// </summary>
        [HttpGet]
        public async Task<List<Shortcut>> GetShortcut()
        {
            var ltRes = new List<Shortcut>();
            // With no current admin, or an Id of zero or less, the database is not queried and the
            // result is empty.
            if (_admin != null && _admin.Id > 0)
            {
                // The member must still exist without a DeleteDatetime; a deleted member gets an
                // empty list even though the Login filter let the request in.
                var entityMember = await _memberRepo.FirstOrDefaultAsync(r => r.DeleteDatetime == null && r.Id == _admin.Id);
                if (entityMember != null)
                {
                    var ltNeedAuth = new List<SubShortcut>();
                    // Entries with an empty name carry no count key, and cnt is 0 for every entry
                    // built here; the named entries (inquiry, order, packing, recycle,
                    // oemPendings) share their name with Name keys returned by GetOrderCount.
                    if (IsAuth(Enums.Auth.Code.輔具_輔具管理))
                        ltNeedAuth.Add(new SubShortcut
                        {
                            name = "",
                            text = "輔具列表",
                            link = "/product/list",
                            target = "",
                            cntTitle = "",
                            cnt = 0
                        });
                    if (IsAuth(Enums.Auth.Code.輔具_排行榜管理))
                        ltNeedAuth.Add(new SubShortcut
                        {
                            name = "",
                            text = "排行榜管理",
                            link = "/ranking/list",
                            target = "",
                            cntTitle = "",
                            cnt = 0
                        });
                    if (IsAuth(Enums.Auth.Code.輔具_庫存管理))
                        ltNeedAuth.Add(new SubShortcut
                        {
                            name = "",
                            text = "庫存清單",
                            link = "/stock/list",
                            target = "",
                            cntTitle = "",
                            cnt = 0
                        });
                    if (ltNeedAuth.Count > 0)
                        ltRes.Add(new Shortcut
                        {
                            text = "輔具管理",
                            link = "",
                            target = "",
                            ltChild = ltNeedAuth
                        });
                    // A new list rather than Clear: the previous list is now the ltChild of the
                    // group just added, and clearing it would empty that group too.
                    ltNeedAuth = new List<SubShortcut>();
                    if (IsAuth(Enums.Auth.Code.訂單_詢問單管理))
                        ltNeedAuth.Add(new SubShortcut
                        {
                            name = "inquiry",
                            text = "詢問單列表",
                            link = "/order/inquirylist",
                            target = "",
                            cntTitle = "詢問單數量",
                            cnt = 0
                        });
                    // Both the order list and the order item list depend on 訂單_訂單管理, so that one
                    // role adds two entries; payRecheckOrders starts at 0 and shares its name with
                    // the payRecheckOrders key from GetOrderCount.
                    if (IsAuth(Enums.Auth.Code.訂單_訂單管理))
                        ltNeedAuth.Add(new SubShortcut
                        {
                            name = "order",
                            text = "訂單列表",
                            link = "/order/orderlist",
                            target = "",
                            cntTitle = "待付款 or 待確認",
                            cnt = 0,
                            payRecheckOrders = 0
                        });
                    if (IsAuth(Enums.Auth.Code.訂單_訂單管理))
                        ltNeedAuth.Add(new SubShortcut
                        {
                            name = "detaillist",
                            text = "訂單品項列表",
                            link = "/order/detaillist",
                            target = "",
                            cntTitle = "",
                            cnt = 0
                        });
                    if (IsAuth(Enums.Auth.Code.訂單_出貨管理))
                        ltNeedAuth.Add(new SubShortcut
                        {
                            name = "packing",
                            text = "出貨管理",
                            link = "/order/shiplist",
                            target = "",
                            cntTitle = "待出貨&出貨準備中單數量",
                            cnt = 0
                        });
                    if (IsAuth(Enums.Auth.Code.訂單_回收管理))
                        ltNeedAuth.Add(new SubShortcut
                        {
                            name = "recycle",
                            text = "回收管理",
                            link = "/order/recyclelist",
                            target = "",
                            cntTitle = "待回收單數量",
                            cnt = 0
                        });
                    if (IsAuth(Enums.Auth.Code.訂單_回收清消維修報廢))
                        ltNeedAuth.Add(new SubShortcut
                        {
                            name = "",
                            text = "回收／清消／維修／報廢",
                            link = "/stock/maintain",
                            target = "",
                            cntTitle = "",
                            cnt = 0
                        });
                    if (ltNeedAuth.Count > 0)
                        ltRes.Add(new Shortcut
                        {
                            text = "訂單",
                            link = "",
                            target = "",
                            ltChild = ltNeedAuth
                        });
                    ltNeedAuth = new List<SubShortcut>();
                    if (IsAuth(Enums.Auth.Code.代工_分類管理))
                        ltNeedAuth.Add(new SubShortcut
                        {
                            name = "",
                            text = "分類列表",
                            link = "/oem/productcategory/list",
                            target = "",
                            cntTitle = "",
                            cnt = 0
                        });
                    if (IsAuth(Enums.Auth.Code.代工_清消費用管理))
                        ltNeedAuth.Add(new SubShortcut
                        {
                            name = "",
                            text = "清消費用管理",
                            link = "/oem/charge/list",
                            target = "",
                            cntTitle = "",
                            cnt = 0
                        });
                    if (IsAuth(Enums.Auth.Code.代工_輔具管理))
                        ltNeedAuth.Add(new SubShortcut
                        {
                            name = "",
                            text = "輔具列表",
                            link = "/oem/product/list",
                            target = "",
                            cntTitle = "",
                            cnt = 0
                        });
                    if (IsAuth(Enums.Auth.Code.代工_庫存管理))
                        ltNeedAuth.Add(new SubShortcut
                        {
                            name = "",
                            text = "庫存清單",
                            link = "/oem/stock/list",
                            target = "",
                            cntTitle = "",
                            cnt = 0
                        });
                    if (IsAuth(Enums.Auth.Code.代工_出貨管理))
                        ltNeedAuth.Add(new SubShortcut
                        {
                            name = "",
                            text = "出貨管理",
                            link = "/oem/order/shiplist",
                            target = "",
                            cntTitle = "",
                            cnt = 0
                        });
                    if (IsAuth(Enums.Auth.Code.代工_回收管理))
                        ltNeedAuth.Add(new SubShortcut
                        {
                            name = "",
                            text = "回收管理",
                            link = "/oem/order/recyclelist",
                            target = "",
                            cntTitle = "",
                            cnt = 0
                        });
                    // oemPendings is the only named entry in this group and lines up with the
                    // oemPendings count from GetOrderCount.
                    if (IsAuth(Enums.Auth.Code.代工_待確認執行管理))
                        ltNeedAuth.Add(new SubShortcut
                        {
                            name = "oemPendings",
                            text = "輔具待確認執行",
                            link = "/oem/stock/confirm",
                            target = "",
                            cntTitle = "",
                            cnt = 0
                        });
                    if (IsAuth(Enums.Auth.Code.代工_對帳報表))
                        ltNeedAuth.Add(new SubShortcut
                        {
                            name = "",
                            text = "對帳報表",
                            link = "/oem/report/marketbill",
                            target = "",
                            cntTitle = "",
                            cnt = 0
                        });
                    if (IsAuth(Enums.Auth.Code.代工_輔具清消維修記錄))
                        ltNeedAuth.Add(new SubShortcut
                        {
                            name = "",
                            text = "輔具清消維修記錄",
                            link = "/oem/report/stock",
                            target = "",
                            cntTitle = "",
                            cnt = 0
                        });
                    if (IsAuth(Enums.Auth.Code.代工_輔具清消維修統計))
                        ltNeedAuth.Add(new SubShortcut
                        {
                            name = "",
                            text = "輔具清消維修統計",
                            link = "/oem/report/maintain",
                            target = "",
                            cntTitle = "",
                            cnt = 0
                        });
                    if (IsAuth(Enums.Auth.Code.代工_輔具執行記錄))
                        ltNeedAuth.Add(new SubShortcut
                        {
                            name = "",
                            text = "輔具執行記錄",
                            link = "/oem/report/stockevent",
                            target = "",
                            cntTitle = "",
                            cnt = 0
                        });
                    if (ltNeedAuth.Count > 0)
                        ltRes.Add(new Shortcut
                        {
                            text = "代工清消收送",
                            link = "",
                            target = "",
                            ltChild = ltNeedAuth
                        });
                    ltNeedAuth = new List<SubShortcut>();
                    if (IsAuth(Enums.Auth.Code.報表_輔具出租記錄))
                        ltNeedAuth.Add(new SubShortcut
                        {
                            name = "",
                            text = "輔具出租記錄",
                            link = "/report/rental",
                            target = "",
                            cntTitle = "",
                            cnt = 0
                        });
                    if (IsAuth(Enums.Auth.Code.報表_輔具清消維修記錄))
                        ltNeedAuth.Add(new SubShortcut
                        {
                            name = "",
                            text = "輔具清消維修記錄",
                            link = "/report/stock",
                            target = "",
                            cntTitle = "",
                            cnt = 0
                        });
                    if (IsAuth(Enums.Auth.Code.報表_輔具清消維修統計))
                        ltNeedAuth.Add(new SubShortcut
                        {
                            name = "",
                            text = "輔具清消維修統計",
                            link = "/report/maintain",
                            target = "",
                            cntTitle = "",
                            cnt = 0
                        });
                    if (IsAuth(Enums.Auth.Code.報表_租轉售記錄))
                        ltNeedAuth.Add(new SubShortcut
                        {
                            name = "",
                            text = "租轉售記錄",
                            link = "/report/renttosale",
                            target = "",
                            cntTitle = "",
                            cnt = 0
                        });
                    if (IsAuth(Enums.Auth.Code.報表_門市對帳報表))
                        ltNeedAuth.Add(new SubShortcut
                        {
                            name = "",
                            text = "門市對帳報表",
                            link = "/report/storebill",
                            target = "",
                            cntTitle = "",
                            cnt = 0
                        });
                    if (IsAuth(Enums.Auth.Code.報表_直客對帳報表))
                        ltNeedAuth.Add(new SubShortcut
                        {
                            name = "",
                            text = "直客對帳報表",
                            link = "/report/userlist",
                            target = "",
                            cntTitle = "",
                            cnt = 0
                        });
                    if (IsAuth(Enums.Auth.Code.報表_營業報表))
                        ltNeedAuth.Add(new SubShortcut
                        {
                            name = "",
                            text = "營業報表",
                            link = "/report/operating",
                            target = "",
                            cntTitle = "",
                            cnt = 0
                        });
                    if (ltNeedAuth.Count > 0)
                        ltRes.Add(new Shortcut
                        {
                            text = "報表",
                            link = "",
                            target = "",
                            ltChild = ltNeedAuth
                        });
                }
            }
            return ltRes;
        }
        /// <summary>
        /// Returns one Name/Count pair per dashboard badge. Order counts are limited to the
        /// caller's market when it has one, while the packing and recycle counts cover all markets
        /// and use the market only to hide cancel requests the caller's own market raised.
        /// </summary>
        [HttpGet]
        public async Task<object> GetOrderCount()
        {
            var ltRes = new List<MenuQtyItem>();
            var users = await _userRepo.ReadOnly().Where(r => r.DeleteDatetime == null).ToListAsync();
            // All live orders are loaded into memory and filtered and counted there, so each
            // request reads the whole live order table.
            var orders = await _orderMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null).ToListAsync();
            // The code treats a positive value as one market and -1 as every market in the OEM
            // count below. Example: 0 skips the store filter here, yet the OEM count below then
            // matches only pending rows whose MarketId is 0.
            var marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            if (marketId > 0)
            {
                // Only live stores of that market are used, so orders owned by a deleted store
                // drop out of every order count.
                var storeIds = await _storeRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.MarketId == marketId).Select(r => r.Id).ToListAsync();
                orders = orders.Where(o => storeIds.Contains(o.OwnerStoreId)).ToList();
            }
            var inquiryCnt = orders.Where(o => o.EN_Status == (int)Enums.OrderMain.Status.詢問中).Count();
            ltRes.Add(new MenuQtyItem
            {
                Name = "inquiry",
                Count = inquiryCnt
            });
            // Orders waiting for payment and orders waiting for confirmation are summed into a
            // single count.
            var orderCnt = orders.Where(o => o.EN_Status == (int)Enums.OrderMain.Status.待付款 || o.EN_Status == (int)Enums.OrderMain.Status.待確認).Count();
            ltRes.Add(new MenuQtyItem
            {
                Name = "order",
                Count = orderCnt
            });
            // Counts paid orders whose source is not 通路, using the same market-filtered list and
            // no check on order status.
            var depositCnt = orders.Where(o => o.EN_Source != (int)Enums.OrderMain.Source.通路 && o.EN_PaymentStatus == (int)Enums.OrderMain.PaymentStatus.已付款).Count();
            ltRes.Add(new MenuQtyItem
            {
                Name = "payRecheckOrders",
                Count = depositCnt
            });
            // Packing rows in 待出貨 or 出貨準備中, counted in the database across all markets; marketId
            // is not applied.
            var packingCnt = await _packingMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && (r.EN_Status == (int)Enums.Packing.Status.待出貨 || r.EN_Status == (int)Enums.Packing.Status.出貨準備中)).CountAsync();
            ltRes.Add(new MenuQtyItem
            {
                Name = "packing",
                Count = packingCnt
            });
            // Cancel requests are counted only when another market raised them; for marketId 3, a
            // request with CancelApplyMarketId 3 is left out.
            var packingApplyCnt = await _packingMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.EN_Status == (int)Enums.Packing.Status.申請出貨中止 && r.CancelApplyMarketId != marketId).CountAsync();
            ltRes.Add(new MenuQtyItem
            {
                Name = "packingApply",
                Count = packingApplyCnt
            });
            // Recycle rows still in 待回收, counted across all markets.
            var recycleCnt = await _recycleMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.EN_Status == (int)Enums.Recycle.Status.待回收).CountAsync();
            ltRes.Add(new MenuQtyItem
            {
                Name = "recycle",
                Count = recycleCnt
            });
            // Same rule as the packing cancel count: requests raised by the caller's own market
            // are left out.
            var recycleApplyCnt = await _recycleMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.EN_Status == (int)Enums.Recycle.Status.申請中止回收 && r.CancelApplyMarketId != marketId).CountAsync();
            ltRes.Add(new MenuQtyItem
            {
                Name = "recycleApply",
                Count = recycleApplyCnt
            });
            // Raw last-event values compared as ints next to the named 待確認清消 case; keeping them in
            // a local list lets EF translate Contains into the SQL query.
            var ltEventTypes = new List<int>() { 400, 700, 1000 };
            // A pending 代工 stock counts when its last event type is set and is in the list, or is
            // 待確認清消 with LastRecycleReceivedDate set. A 待確認清消 row without that date is left out
            // unless its value is one of the three listed.
            var oemPendingsCnt = await _pendingStockRepo.ReadOnly().Where(r => (marketId == -1 || r.MarketId == marketId) &&
            r.EN_StockType == (int)Enums.Stock.Type.代工
            && (
                r.EN_LastEventType != null &&
                (ltEventTypes.Contains((int)r.EN_LastEventType)
                || (r.EN_LastEventType == (int)Enums.Oem.Stock.EventType.待確認清消 && r.LastRecycleReceivedDate != null)))
            ).CountAsync();
            ltRes.Add(new MenuQtyItem
            {
                Name = "oemPendings",
                Count = oemPendingsCnt
            });
            return ltRes;
        }
        /// <summary>
        /// Per stock type summary of stock in recycle QC, cleaning, repair and awaiting
        /// confirmation; both views are read whole, with no market filter, and counted in memory.
        /// </summary>
        [HttpGet]
        public async Task<object> GetStockMaintain()
        {
            // Only the recycle type column of the QC view is pulled, one int per row, for the
            // RecycleCnt counts below.
            var ltRecycleTypes = await _recycleQcListRepo.ReadOnly().Select(r => r.EN_RecycleType).ToListAsync();
            // Three columns per pending-stock row are enough for all the status and event counts
            // that follow.
            var ltStockStatus = await _pendingStockRepo.ReadOnly().Select(r => new { r.EN_StockType, r.EN_StockStatus, r.EN_LastEventType }).ToListAsync();
            var ltRes = new List<StockMaintain>();
            // One summary per Stock.Type member. RecycleCnt maps 代工 stock to Recycle.Type.代工 and
            // every other stock type to 租賃, so any non-代工 stock types all report the same
            // RecycleCnt.
            foreach (Enums.Stock.Type enStockType in Enum.GetValues(typeof(Enums.Stock.Type)))
            {
                var enRecycleType = Enums.Recycle.Type.租賃;
                if (enStockType == Enums.Stock.Type.代工) enRecycleType = Enums.Recycle.Type.代工;
                // The status counts use Stock.Status (PendingCnt counts 已回收, then 清潔中 and 維修中),
                // while the Pending* event counts match the last event type against
                // Oem.Stock.EventType values for every stock type, not only 代工.
                ltRes.Add(new StockMaintain
                {
                    StockType = enStockType,
                    RecycleCnt = ltRecycleTypes.Count(recycleType => recycleType == (int)enRecycleType),
                    PendingCnt = ltStockStatus.Count(o => o.EN_StockType == (int)enStockType && o.EN_StockStatus == (int)Enums.Stock.Status.已回收),
                    CleaningCnt = ltStockStatus.Count(o => o.EN_StockType == (int)enStockType && o.EN_StockStatus == (int)Enums.Stock.Status.清潔中),
                    PendingCleaningCnt = ltStockStatus.Count(o => o.EN_StockType == (int)enStockType && o.EN_LastEventType == (int)Enums.Oem.Stock.EventType.待確認清消),
                    RepairingCnt = ltStockStatus.Count(o => o.EN_StockType == (int)enStockType && o.EN_StockStatus == (int)Enums.Stock.Status.維修中),
                    PendingRepairingCnt = ltStockStatus.Count(o => o.EN_StockType == (int)enStockType && o.EN_LastEventType == (int)Enums.Oem.Stock.EventType.待確認維修),
                    PendingJunkCnt = ltStockStatus.Count(o => o.EN_StockType == (int)enStockType && o.EN_LastEventType == (int)Enums.Oem.Stock.EventType.待確認報廢)
                });
            }
            return ltRes;
        }
    }
}
