/*
 * Handles account creation, profile updates and captcha-based password reset against the user
 * repository. Every password path trims and lowercases the input, passes that form to
 * WU.VerifyComplexity when checking is required, draws a new salt and stores the SHA-256 hash of
 * salt plus password, so all paths must keep the same normalization for hashes to agree. Reset
 * takes two calls: SendResetPasswordCaptcha stores a five-digit code with a one-hour expiry on the
 * user row and sends it, and ResetPassword later checks that code before rehashing inside a
 * transaction.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Transactions;
using System.Threading.Tasks;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Su;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Models.AuthService.Input;
using Microsoft.EntityFrameworkCore;

namespace ZendeVio.Core.Services
{
    public class AuthService : IAuthService
    {
        private readonly IRepository<User> _userRepo;
        private readonly IMailModelService _mailModelService;
        private readonly ISmsModelService _smsModelService;

        public AuthService(
            IRepository<User> userRepo,
            IStoreService storeService,
            IMailModelService mailModelService,
            ISmsModelService smsModelService
        )
        {
            _userRepo = userRepo;
            _mailModelService = mailModelService;
            _smsModelService = smsModelService;
        }

        /// <summary>
        /// Returns whatever the repository's AddAsync yields for the new user; passing verifyPwd as
        /// false skips only the complexity check, not the empty-value checks.
        /// </summary>
        public async Task<Object> Signup(Signup userInfo, long creatorId, bool verifyPwd = true)
        {
            Debug.AppendLog("===== AuthService.Signup =====");
            // Only the username goes into the anonymous object, which keeps the password out of
            // this log line.
            Debug.AppendLog(JsonHelper.ToJson(new { userInfo.Username }));
            // 驗證
            if (userInfo.Username == null || userInfo.Password == null || userInfo.Username.Trim().Length == 0 || userInfo.Password.Trim().Length == 0)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.InvalidParameter);
            }
            if (verifyPwd && !WU.VerifyComplexity(userInfo.Password.ToLower().Trim()))
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.PasswordError);
            }
            // 是否已有使用者
            if (await _userRepo.ReadOnly().AnyAsync(r => r.DeleteDatetime == null && r.Username == userInfo.Username.Trim()))
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.UsernameRepeat);
            }
            User user = new User();
            // Salt and Hash are assigned after this copy, so they hold the computed values
            // whatever the copy writes.
            ConvertHelper.Reflection(user, userInfo);
            user.Salt = CryptographicHelper.GetRandomNumber(6);
            user.Hash = CryptographicHelper.GetSHA256Hash(user.Salt + userInfo.Password.ToLower().Trim());

            return await _userRepo.AddAsync(user, creatorId);
        }
        /// <summary>
        /// Applies the patch to the entity first, then rehashes only when Password2 holds non-blank
        /// text; a null or blank Password2 leaves the existing salt and hash as they were.
        /// </summary>
        public async Task Update(User entity, Update patchBody, long modifierId)
        {
            Debug.AppendLog("===== AuthService.Update =====");
            ConvertHelper.Reflection(entity, patchBody);
            // 密碼
            if (patchBody.Password2 != null && patchBody.Password2.Trim().Length > 0)
            {
                if (!WU.VerifyComplexity(patchBody.Password2.ToLower().Trim()))
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.PasswordError);
                }
                entity.Salt = CryptographicHelper.GetRandomNumber(6);
                entity.Hash = CryptographicHelper.GetSHA256Hash(entity.Salt + patchBody.Password2.ToLower().Trim());
            }

            await _userRepo.UpdateAsync(entity, modifierId);
        }
        public async Task SendResetPasswordCaptcha(ResetPasswordCaptcha postBody)
        {
            // 驗證
            if (postBody.Username == null || postBody.Username.Trim().Length == 0)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.UsernameError);
            }
            // Unlike Signup, the username is matched here without trimming.
            User? user = await _userRepo.SingleOrDefaultAsync(r => r.DeleteDatetime == null && r.Username == postBody.Username);
            if (user == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }
            // 驗證碼
            string captcha = RandomNumberGenerator.GetInt32(10000, 99999).ToString();
            user.Captcha = captcha;
            user.CaptchaExpireTime = DateTime.Now.AddHours(1);
            // The code is saved before sending, so it stays stored even if the send step throws.
            await _userRepo.SaveChangeAsync();


            // Type 100 or 300 is sent by SMS and 200 by mail; any other type gets a saved code but
            // no message.
            if (user.Type == 100 || user.Type == 300)
            {
                await _smsModelService.SendResetPassword(user);
            }
            else if (user.Type == 200)
            {
                await _mailModelService.SendResetPassword(user);
            }
        }
        public async Task ResetPassword(ResetPassword postBody)
        {
            Debug.AppendLog("===== AuthService.ResetPassword =====");
            Debug.AppendLog(JsonHelper.ToJson(new { postBody.Username }));

            // Async flow must be enabled for the ambient transaction to follow the awaits; any
            // exception before Complete lets disposal roll back the save.
            using (TransactionScope scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            {
                // 驗證
                if (postBody.Username == null || postBody.Username.Trim().Length == 0)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.UsernameError);
                }
                if (postBody.Captcha == null || postBody.Captcha.Trim().Length == 0)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.CaptchaError);
                }
                if (postBody.Password == null || postBody.Password.Trim().Length == 0)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.PasswordError);
                }
                if (!WU.VerifyComplexity(postBody.Password.ToLower().Trim()))
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.PasswordError);
                }
                User? user = await _userRepo.SingleOrDefaultAsync(r => r.DeleteDatetime == null && r.Username == postBody.Username);
                if (user == null)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                }
                // Expiry is checked before the code, so a stale request reports CaptchaExpire even
                // when the code is also wrong.
                if (user.CaptchaExpireTime < DateTime.Now)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.CaptchaExpire);
                }
                // The match is exact and ordinal, with no trimming of the submitted code.
                if (user.Captcha != postBody.Captcha)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.CaptchaError);
                }
                user.Salt = CryptographicHelper.GetRandomNumber(6);
                user.Hash = CryptographicHelper.GetSHA256Hash(user.Salt + postBody.Password.ToLower().Trim());

                await _userRepo.SaveChangeAsync();
                scope.Complete();
            }
        }
    }
}
