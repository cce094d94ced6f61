/*
 * Declares a CartHelper class in the web helpers namespace with no members.
 */
using ZendeVio.Core.Helpers;
using ZendeVio.Web.Models;
using Newtonsoft.Json;
using System.Transactions;

namespace ZendeVio.Web.Helpers
{
    public class CartHelper
    {
    }
}
