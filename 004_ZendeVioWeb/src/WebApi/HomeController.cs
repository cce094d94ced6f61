using ZendeVio.Web.Models;
using Microsoft.AspNetCore.Mvc;
using ZendeVio.Core.Exceptions;
using ZendeVio.Core.Constants;
using ZendeVio.Core.DTO.Input;
using System.Transactions;
using ZendeVio.Core.DTO.Output;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Models;
using System.IO.Compression;
using System.Security.Cryptography;
using ZendeVio.Core.Models.ExportJson;
using ZendeVio.Infrastructure.Helpers;
using ZendeVio.Web.Offline.Interface;
using ZendeVio.Core.DTO.Email.Input;
using ZendeVio.Core.DTO.Order.Input;
using ZendeVio.Core.DTO.Order.Output;
using ZendeVio.Web.Helpers.Order;
using ZendeVio.Core.DTO.Order;

namespace ZendeVio.Web.WebApi
{
    /// <summary>
    /// 功能:關於
    /// </summary>
    
    [ApiController]
    [Route(Prefixs.WebApi + Prefixs.V1 + "[controller]")]
    public class HomeController : BaseApiController
    {


    }
}
