/*
 * Serves the configured system name through an HTTP GET, reading it from the injected config
 * service, while the class-level admin filter is given the login auth code.
 */
using System.Threading.Tasks;
using ZendeVio.Admin.Filters;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Interfaces;
using Microsoft.AspNetCore.Mvc;

namespace ZendeVio.Admin.WebApi
{
    [AdminAuthorizeFilter(Code.Login)]
    public class OpennessController : BaseApiController
    {
        private readonly ISysConfigService _sysConfigService;

        public OpennessController(ISysConfigService sysConfigService)
        {
            _sysConfigService = sysConfigService;
        }

        [HttpGet]
        public async Task<string> GetSystemName()
        {
            // The service's string is passed back as is.
            return await _sysConfigService.GetSystemName();
        }
    }
}
