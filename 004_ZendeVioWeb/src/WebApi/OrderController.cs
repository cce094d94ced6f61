/*
 * Provides the shared state and helpers for the order API controller. The constructor receives its
 * order, cart, transfer and recycle repositories and its user, store, sequence, product, freight,
 * stock, packing, configuration and exception-log services through dependency injection, and keeps
 * each one in a read-only field for the controller's actions. The upload directory is resolved to
 * an absolute path once, at construction. An action that needs the caller can call CheckAndGetUser
 * first, which rejects a missing session before any database lookup. CreateExceptionLog records a
 * failure against a given creator.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using NPOI.SS.Formula.Functions;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using ZendeVio.Core.Models.OrderAddress.Input;
using ZendeVio.Core.Models.OrderDetail.Input;
using ZendeVio.Core.Models.OrderMain;
using ZendeVio.Core.Models.ApiSearch;
using ZendeVio.Core.Models.OrderMain.Input;
using ZendeVio.Core.Models.OrderMain.Output;
using ZendeVio.Core.Models.OrderOther.Input;
using ZendeVio.Core.Models.OrderReceipt.Input;
using ZendeVio.Core.Models.Packing.Input;
using ZendeVio.Core.Models.RecycleDetail.Input;
using ZendeVio.Core.Models.RecycleMain;
using ZendeVio.Core.Models.RecycleMain.Input;
using ZendeVio.Core.Models.Stock;
using ZendeVio.Core.Models.TransferDetail.Input;
using ZendeVio.Core.Models.TransferMain;
using ZendeVio.Core.Models.TransferMain.Input;
using ZendeVio.Core.Dapper;
using ZendeVio.Core.Models.Sequence.Input;
using ZendeVio.Infrastructure;
using ZendeVio.Core.Models.OrderMain.Input.CreateOrder;
using OrderMain = ZendeVio.Core.Entities.OrderMain;

namespace ZendeVio.Web.WebApi
{
    public partial class OrderController : BaseApiController
    {
        /// <summary>
        /// Repositories for the order tables. Each is set once in the constructor and, being
        /// readonly, is never reassigned afterwards.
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
        /// <summary>
        /// Repository for VOrderDetailWithStock rows, kept apart from the OrderDetail and
        /// OrderDetailStock repositories above.
        /// </summary>
        private readonly IRepository<VOrderDetailWithStock> _orderDetailWithStockRepo;
        /// <summary>
        /// Absolute upload path, fixed when the controller is built, so a configuration change does
        /// not reach an instance that already exists.
        /// </summary>
        private readonly string _uploadDirectory;

        /// <summary>
        /// The parameter order differs from the field order, with orderOtherRepo before
        /// orderContractRepo. This is harmless because the container resolves each parameter by
        /// type and each one is assigned to its field by name.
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
            IConfiguration config
        )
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
            // GetFullPath resolves a relative UploadDirectory setting against the process's
            // current working directory, so "uploads" run from /app becomes /app/uploads. If the
            // setting is missing, GetValue returns null and GetFullPath throws
            // ArgumentNullException, so the controller cannot be constructed.
            _uploadDirectory = Path.GetFullPath(config.GetValue<string>("UploadDirectory"));
        }

        /// <summary>
        /// Returns the user as loaded again by id from the user service, not the session's _user
        /// object, so callers work with the stored record.
        /// </summary>
        private async Task<User> CheckAndGetUser()
        {
            // A null session user and an id of zero or less both count as not logged in. The null
            // test comes first, so the Id access never runs on null.
            if (_user == null || _user.Id <= 0)
            {
                // Throwing a CustomException with the OkSessionExpired status ends the action here
                // and reports the expired session, not a generic failure.
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.OkSessionExpired);
            }

            var user = await _userService.GetUser(_user.Id);
            return user;
        }

        /// <summary>
        /// Writes one exception-log entry. The source argument names where the failure happened and
        /// errMsg holds its text, while creatorId goes to the service as a separate argument rather
        /// than inside the Create model.
        /// </summary>
        private async Task CreateExceptionLog(long creatorId, string source, string errMsg)
        {
            await _exceptionLogService.Create(new Core.Models.ExceptionLog.Input.Create()
            {
                Source = source,
                ErrMsg = errMsg
            }, creatorId);
        }
    }
}
