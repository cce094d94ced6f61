/*
 * Part of the order API controller: merges one cart item's separate attached-item lists into a
 * single lazy sequence, so callers can loop over every attachment at once.
 */
using ZendeVio.Core.Constants;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Models;
using ZendeVio.Web.Helpers;
using ZendeVio.Web.Models;
using static ZendeVio.Web.Models.Cart.Input;
using static ZendeVio.Web.Models.Cart.Output;
using static ZendeVio.Web.Models.Order.Input;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using static ZendeVio.Core.Models.ProductRelation;
using System.Transactions;
    
using Helpers = ZendeVio.Web.Helpers;
using static ZendeVio.Web.Helpers.Order;



namespace ZendeVio.Web.WebApi
{
    public partial class OrderController : BaseApiController
    {
        /// <summary>
        /// 依序取得購物車項目的贈品、組合、耗材與加購品
        /// </summary>
        private static IEnumerable<ListItem> GetAttachedItems(CartItem cartItem)
        {
            // The array's order sets the output order, and each list keeps its own internal order.
            foreach (var items in new[] { cartItem.ltGifts, cartItem.ltBundles, cartItem.ltSupplies, cartItem.ltAdditions })
            {
                // A null list is skipped rather than treated as an error; if all four are null,
                // the sequence is empty.
                if (items == null)
                    continue;

                // Runs lazily, so a null cartItem throws only when enumeration starts, not at the
                // call.
                foreach (var item in items)
                    yield return item;
            }
        }
    }
}
