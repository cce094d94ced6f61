using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Models;
using ZendeVio.Infrastructure.Helpers;
using ZendeVio.Core.DTO.Order.Output;
using Newtonsoft.Json;
using ExcelDataReader;
using ZendeVio.Core.DTO.Order.Input;
using System.Transactions;
using ZendeVio.Web.Helpers.Order;
using ZendeVio.Core.DTO.Order;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.DTO.Input;

namespace ZendeVio.Service
{
    /// <summary>
    /// Declares no members, so a derived class inherits nothing beyond object.
    /// </summary>
    public class BaseService
    {
    }
}
