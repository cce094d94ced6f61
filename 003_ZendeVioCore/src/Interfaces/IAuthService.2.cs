/*
 * Declares the account operations: signup with an untyped object result, patching an already
 * loaded User, and two password-reset calls.
 */
using System.Threading.Tasks;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Models.AuthService.Input;

namespace ZendeVio.Core.Interfaces
{
    public interface IAuthService
    {
        /// <summary>
        /// verifyPwd defaults to true when callers omit it.
        /// </summary>
        Task<object> Signup(Signup userInfo, long creatorId, bool verifyPwd = true);

        Task Update(User entity, Update patchBody, long modifierId);

        Task SendResetPasswordCaptcha(ResetPasswordCaptcha postBody);

        Task ResetPassword(ResetPassword postBody);
    }
}
