/*
 * Async user account operations: signup with an optional password check, updating a user from a
 * patch body, sending a reset password captcha and resetting the password.
 */
using System.Threading.Tasks;
using ZendeVio.Core.Entities;
using static ZendeVio.Core.Models.AuthService.Input;


namespace ZendeVio.Core.Interfaces
{
    public interface IAuthService
    {
        /// <summary>
        /// 新增(註冊)使用者
        /// </summary>
        Task<Entities.User> Signup(Signup userInfo, long creatorId, bool verifyPwd = true);


        /// <summary>
        /// Receives the existing entity rather than an id, so callers load the user first.
        /// </summary>
        Task Update(User entity, Update patchBody, long modifierId);


        /// <summary>
        /// 寄送重設密碼驗證碼
        /// </summary>
        Task SendResetPasswordCaptcha(ResetPasswordCaptcha postBody);


        /// <summary>
        /// 重設密碼
        /// </summary>
        Task ResetPassword(ResetPassword postBody);

    } // end interface
}
