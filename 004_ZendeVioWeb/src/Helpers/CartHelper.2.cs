/*
 * Declares an empty CartHelper with only a parameterless constructor and no other members.
 */
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Models;
using ZendeVio.Infrastructure.Helpers;
using ZendeVio.Web.Models;
using Microsoft.AspNetCore.Http;

namespace ZendeVio.Web.Helpers
{
    public class CartHelper
    {
        public CartHelper() { }
    }
}
