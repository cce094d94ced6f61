using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ZendeVio.Admin.Filters;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;

namespace ZendeVio.Admin.WebApi
{
    ///<summary>廠商API</summary>
    public partial class OemController : BaseApiController
    {
    }
}
