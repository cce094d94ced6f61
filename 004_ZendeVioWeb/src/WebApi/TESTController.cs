/*
 * Exposes GET endpoints that call the SMS sender, the SMS model service and the mail model service
 * directly, so each can be exercised with a username from the query string. Users are looked up
 * through the user service before a reset-password SMS is sent or a reset-password mail body is
 * built and returned.
 */
using Microsoft.AspNetCore.Mvc;
using ZendeVio.Core.Interfaces;
using System;

namespace ZendeVio.Web.WebApi
{
    public class TESTController : BaseApiController
    {
        private readonly ISmsSender _smsSender;
        private readonly IUserService _userService;
        private readonly IMailModelService _mailModelService;
        private readonly ISmsModelService _smsModelService;
        public TESTController(ISmsSender smsSender, IUserService userService, IMailModelService mailModelService, ISmsModelService smsModelService)
        {
            _smsSender = smsSender;
            _userService = userService;
            _mailModelService = mailModelService;
            _smsModelService = smsModelService;
        }

        [HttpGet]
        public async Task<object> SmQuery()
        {
            try
            {
                var result = await _smsSender.SmQuery();
                return result;
            }
            catch (Exception ex)
            {
                // Any failure of the query is written to the debug log and then rethrown with its
                // original stack, so the caller still sees the error.
                Velvevio.Debug.AppendLog(ex.ToString(), true);
                throw;
            }
        }

        [HttpGet]
        public async Task SendResetPasswordSmsBody([FromQuery] string username)
        {
            var user = await _userService.GetOneByUsername(username);
            // An unknown username sends nothing, and the request still completes without an error.
            if (user != null)
                await _smsModelService.SendResetPassword(user);
        }

        [HttpGet]
        public async Task<object> SendResetPasswordMailBody([FromQuery] string username)
        {
            var user = await _userService.GetOneByUsername(username);
            var result = await _mailModelService.GetMailBodyResetPassword(user);
            return result;
        }
    }
}
