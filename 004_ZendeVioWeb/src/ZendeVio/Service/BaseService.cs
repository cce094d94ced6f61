/*
 * Declares BaseService as an empty public class with no fields or methods.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Models;
using Newtonsoft.Json;
using System.Transactions;
using static ZendeVio.Web.Helpers.Order;
using ZendeVio.Core.Helpers;

namespace ZendeVio.Service
{
    public class BaseService
    {
    }
}
