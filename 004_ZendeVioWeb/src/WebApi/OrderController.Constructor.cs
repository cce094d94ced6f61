/*
 * Stores OrderController's injected repositories and services in read-only fields and adds two
 * shared helpers. The constructor copies each dependency into its field and turns the configured
 * upload directory into an absolute path once. CheckAndGetUser rejects a request with no positive
 * user id before it loads that user through the user service. CreateExceptionLog wraps a source
 * and message into a create input for the exception log service.
 */
using System.Net.Http.Headers;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using OrderAddress = ZendeVio.Core.Entities.OrderAddress;
using OrderDetail = ZendeVio.Core.Entities.OrderDetail;
using OrderMain = ZendeVio.Core.Entities.OrderMain;
using OrderOther = ZendeVio.Core.Entities.OrderOther;
using User = ZendeVio.Core.Models.User;
using ExceptionLog = ZendeVio.Core.Models.ExceptionLog;

namespace ZendeVio.Web.WebApi;

public partial class OrderController : BaseApiController
{
    /// <summary>
    /// Each repository is typed to one entity. Nothing in these fields is reassigned after
    /// construction, so one controller instance keeps the same data access objects for its whole
    /// lifetime.
    /// </summary>
    private readonly IRepository<OrderMain> _orderMainRepo;
    private readonly IRepository<OrderAddress> _orderAddressRepo;
    private readonly IRepository<OrderDetail> _orderDetailRepo;
    private readonly IRepository<OrderDetailStock> _orderDetailStockRepo;
    private readonly IRepository<OrderReceipt> _orderReceiptRepo;
    private readonly IRepository<OrderContract> _orderContractRepo;
    private readonly IRepository<OrderOther> _orderOtherRepo;
    private readonly IRepository<Cart> _cartRepo;
    private readonly IUserService _userService;
    private readonly IStoreService _storeService;
    private readonly ISequenceService _sequenceService;
    private readonly IProductService _productService;
    private readonly IFreightService _freightService;
    private readonly IOrderService _orderService;
    private readonly IStockService _stockService;
    private readonly IRepository<TransferMain> _transferMainRepo;
    private readonly IRepository<TransferDetail> _transferDetailRepo;
    private readonly IRepository<RecycleMain> _recycleMainRepo;
    private readonly IRepository<RecycleDetail> _recycleDetailRepo;
    private readonly ISysConfigService _sysConfigService;
    private readonly IPackingService _packingService;
    private readonly ITransferService _transferService;
    private readonly IExceptionLogService _exceptionLogService;
    private readonly IRepository<VOrderDetailWithStock> _orderDetailWithStockRepo;
    /// <summary>
    /// Holds an absolute path computed once in the constructor, so later use does not depend on the
    /// form in which the setting was written.
    /// </summary>
    private readonly string _uploadDirectory;





    /// <summary>
    /// Parameters are matched to fields by name, not by position, so orderOtherRepo and
    /// orderContractRepo may appear in a different order here than in the field list.
    /// </summary>
    public OrderController(
        IRepository<OrderMain> orderMainRepo,
        IRepository<OrderAddress> orderAddressRepo,
        IRepository<OrderDetail> orderDetailRepo,
        IRepository<OrderDetailStock> orderDetailStockRepo,
        IRepository<OrderReceipt> orderReceiptRepo,
        IRepository<OrderOther> orderOtherRepo,
        IRepository<OrderContract> orderContractRepo,
        IRepository<Cart> cartRepo,
        IUserService userService,
        IStoreService storeService,
        ISequenceService sequenceService,
        IProductService productService,
        IFreightService freightService,
        IOrderService orderService,
        IStockService stockService,
        IRepository<TransferMain> transferMainRepo,
        IRepository<TransferDetail> transferDetailRepo,
        IRepository<RecycleMain> recycleMainRepo,
        IRepository<RecycleDetail> recycleDetailRepo,
        ISysConfigService sysConfigService, 
        IPackingService packingService,
        ITransferService transferService,
        IExceptionLogService exceptionLogService,
        IRepository<VOrderDetailWithStock> orderDetailWithStockRepo, 
        IConfiguration config)
    {
        _orderMainRepo = orderMainRepo;
        _orderAddressRepo = orderAddressRepo;
        _orderDetailRepo = orderDetailRepo;
        _orderDetailStockRepo = orderDetailStockRepo;
        _orderReceiptRepo = orderReceiptRepo;
        _orderContractRepo = orderContractRepo;
        _orderOtherRepo = orderOtherRepo;
        _userService = userService;
        _storeService = storeService;
        _cartRepo = cartRepo;
        _sequenceService = sequenceService;
        _productService = productService;
        _freightService = freightService;
        _orderService = orderService;
        _stockService = stockService;
        _transferMainRepo = transferMainRepo;
        _transferDetailRepo = transferDetailRepo;
        _recycleMainRepo = recycleMainRepo;
        _recycleDetailRepo = recycleDetailRepo;
        _sysConfigService = sysConfigService;
        _packingService = packingService;
        _transferService = transferService;
        _exceptionLogService = exceptionLogService;
        _orderDetailWithStockRepo = orderDetailWithStockRepo;
        // GetValue returns null when the UploadDirectory key is absent, and Path.GetFullPath then
        // throws, so the controller cannot be constructed. A relative value such as uploads is
        // resolved against the process's current working directory.
        _uploadDirectory = Path.GetFullPath(config .GetValue<string>("UploadDirectory"));

    }

    /// <summary>
    /// Callers get a fresh user record from the user service rather than the lighter _user object.
    /// The login check always runs first.
    /// </summary>
    private async Task<User> CheckAndGetUser()
    {
        // A null _user and an id of zero or below are both treated as not logged in. Either case
        // throws before the user service is called.
        if (_user == null || _user.Id <= 0)
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotLogin);

        // The result is returned exactly as the user service gives it, with no further check here.
        var user = await _userService.GetUser(_user.Id);
        
        return user;

    }
    /// <summary>
    /// The creator id is passed apart from the input object, so it is not part of the create input
    /// itself.
    /// </summary>
    private async Task CreateExceptionLog(long creatorId, string source, string errMsg)
    {
        var input = new ExceptionLog.Input.Create
        {
            Source = source,
            ErrMsg = errMsg
        };
        await _exceptionLogService.Create(input, creatorId);
    }
}
