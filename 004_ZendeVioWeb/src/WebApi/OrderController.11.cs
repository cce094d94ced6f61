using ZendeVio.Core.Constants;
using ZendeVio.Core.DTO;
using ZendeVio.Core.DTO.Input;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Exceptions;
using ZendeVio.Core.Models;
using ZendeVio.Core.Models.ExportJson;
using ZendeVio.Infrastructure.Helpers;
using ZendeVio.Web.Helpers;
using ZendeVio.Web.Models;
using ZendeVio.Web.Models.Cart.Input;
using ZendeVio.Web.Models.Cart.Output;
using ZendeVio.Web.Models.Order.Input;
using ZendeVio.Web.Models.Order.Output;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using ZendeVio.Core.DTO.Email.Input;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using ZendeVio.Core.DTO.Order;
using ZendeVio.Core.DTO.Order.Input;
using ZendeVio.Core.DTO.Order.Output;
using ZendeVio.Core.Models.ProductRelation;
using System.Transactions;
    
using Common = ZendeVio.Core.Common;
using Helpers = ZendeVio.Web.Helpers;
using ZendeVio.Web.Helpers.Order;
using ZendeVio.Core.DTO.RenewOrder;



namespace ZendeVio.Web.WebApi
{
    [ApiController]
    [Route(Prefixs.WebApi + Prefixs.V1 + "[controller]")]
    public partial class OrderController : BaseApiController
    {
        /// <summary>
        /// 依序取得購物車項目的贈品、組合、耗材與加購品
        /// </summary>
        private static IEnumerable<ListItem> GetAttachedItems(CartItem cartItem)
        {
            // The array fixes the output order: gifts, bundles, supplies, then additions. The
            // fields are read on first enumeration, not when the method is called.
            foreach (var items in new[] { cartItem.ltGifts, cartItem.ltBundles, cartItem.ltSupplies, cartItem.ltAdditions })
            {
                // Null lists are skipped, so a cart item with none yields an empty sequence.
                if (items == null)
                    continue;

                // Duplicates within or across lists are yielded as they are, not merged.
                foreach (var item in items)
                    yield return item;
            }
        }
    }
}
