/*
 * Handles account credentials: creating users, updating them, and a two-step password reset. In
 * that reset, SendResetPasswordCaptcha stores a five-digit code with a one-hour expiry on the user
 * and sends it by SMS or mail, and ResetPassword later checks that code before rehashing. Every
 * path trims and lowercases the username and only considers rows with no DeleteDatetime. Every
 * path that sets a password hashes the trimmed, lowercased password prefixed with a fresh salt, so
 * Signup, Update and ResetPassword produce matching hashes for the same input.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using static ZendeVio.Core.Models.AuthService.Input;
using ZendeVio.Core.Su;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Transactions;
using User = ZendeVio.Core.Entities.User;

namespace ZendeVio.Core.Services
{
    public class AuthService : IAuthService
    {
        private readonly IRepository<User> _userRepo;
        private readonly IMailModelService _mailModelService;
        private readonly ISmsModelService _smsModelService;

        public AuthService(IRepository<User> userRepo,
                           ZendeVio.Core.Interfaces.IStoreService storeService,
                           IMailModelService mailModelService,
                           ISmsModelService smsModelService)
        {
            _userRepo = userRepo;
            _mailModelService = mailModelService;
            _smsModelService = smsModelService;
        }

        public async Task<User> Signup(Signup userInfo, long creatorId, bool verifyPwd = true)
        {
            Debug.AppendLog("===== AuthService.Signup =====");

            // Whitespace-only values count as missing, and all these checks run before any
            // database access.
            if (userInfo.Username == null ||
                userInfo.Password == null ||
                userInfo.Username.Trim().Length == 0 ||
                userInfo.Password.Trim().Length == 0)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.InvalidParameter);
            }

            // Passing verifyPwd as false skips only the complexity rule; the blank check above
            // still applies. The password is checked in the same trimmed, lowercased form that is
            // hashed below.
            if (verifyPwd && WU.VerifyComplexity(userInfo.Password.ToLower().Trim()) == false)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.PasswordError);
            }

            string newUsername = userInfo.Username.Trim().ToLower();
            // Uniqueness is case-insensitive and ignores soft-deleted users, so a deleted
            // account's name can be taken again; for example ' Alice ' and 'alice' collide.
            if (await _userRepo.ReadOnly().AnyAsync(r => r.DeleteDatetime == null && r.Username.ToLower() == newUsername))
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.UsernameRepeat);
            }

            User newUser = new User();
            // Reflection copies matching Signup fields onto the user first, so the normalised
            // username, salt and hash set after it overwrite anything it copied.
            newUser.Reflection<User, Signup>(userInfo);
            newUser.Username = newUsername;
            newUser.Salt = CryptographicHelper.GetRandomNumber(6);
            // The hash input is the salt followed by the normalised password; for example, a
            // password of ' Abc1 ' is hashed as salt + 'abc1'.
            newUser.Hash = CryptographicHelper.GetSHA256Hash(newUser.Salt + userInfo.Password.ToLower().Trim());

            return await _userRepo.AddAsync(newUser, creatorId);
        }

        public async Task Update(User entity, Update patchBody, long modifierId)
        {
            Debug.AppendLog("===== AuthService.Update =====");

            // Patch fields are applied first. The password is only changed when Password2 has
            // non-blank text; otherwise the stored salt and hash stay as they are.
            entity.Reflection(patchBody);

            if (patchBody.Password2 != null && patchBody.Password2.Trim().Length > 0)
            {
                if (WU.VerifyComplexity(patchBody.Password2.ToLower().Trim()) == false)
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
            if (postBody.Username == null || postBody.Username.Trim().Length == 0)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.UsernameError);
            }

            String queryUsername = postBody.Username.Trim().ToLower();
            User? user = await _userRepo.SingleOrDefaultAsync(r => r.DeleteDatetime == null && r.Username.ToLower() == queryUsername);
            if (user == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            // The upper bound of GetInt32 is exclusive, so the code always has five digits.
            var captcha = RandomNumberGenerator.GetInt32(10000, 99999).ToString();
            user!.Captcha = captcha;
            user!.CaptchaExpireTime = DateTime.Now.AddHours(1);
            // The code is saved before it is sent, so it is stored even if delivery throws
            // afterwards.
            await _userRepo.SaveChangeAsync();

            // The delivery channel follows user.Type: 100 or 300 go by SMS and 200 by mail; any
            // other Type stores the code but sends nothing.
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

            // Async flow lets the ambient transaction follow the awaits. Any exception before
            // Complete makes the dispose roll back the save.
            using (var txScope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            {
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
                if (WU.VerifyComplexity(postBody.Password.ToLower().Trim()) == false)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.PasswordError);
                }

                String resetUsername = postBody.Username.Trim().ToLower();
                User? user = await _userRepo.SingleOrDefaultAsync(r =>
                    r.DeleteDatetime == null &&
                    r.Username.ToLower() == resetUsername);
                if (user == null)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                }

                // Expiry is checked before the code itself, so a stale code reports CaptchaExpire
                // even when it is also wrong.
                if (user.CaptchaExpireTime < DateTime.Now)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.CaptchaExpire);
                }
                // The comparison is exact and untrimmed, unlike the blank check above.
                if (user!.Captcha != postBody.Captcha)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.CaptchaError);
                }

                user.Salt = CryptographicHelper.GetRandomNumber(6);
                user.Hash = CryptographicHelper.GetSHA256Hash(user.Salt + postBody.Password.ToLower().Trim());

                await _userRepo.SaveChangeAsync();

                txScope.Complete();
            }
        }
    }
}
