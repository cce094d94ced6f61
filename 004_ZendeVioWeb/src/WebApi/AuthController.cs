/*
 * Provides the web API for accounts: cookie sign-in and sign-out, self-registration by mobile
 * number, reading and editing the signed-in profile, changing the password, and the
 * forgotten-password steps. Login, Register and Me each read a referrer-code cookie and look up
 * the store it names. If a store is found, they write a store change log and move the user to that
 * store as type 300. The cookie is overwritten afterwards in Login and Register every time, and in
 * Me only when a store was found. Me, Update and UpdatePwd act on the caller identified by _user.
 * The reset flow is exposed as three calls: SendResetCaptcha, VerifyCaptcha and ResetPassword.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using static ZendeVio.Core.Models.AuthService.Input;
using static ZendeVio.Core.Models.UserStoreChangeLog.Input;
using ZendeVio.Core.Services;
using ZendeVio.Web.Helpers;
using static ZendeVio.Web.Models.Auth.Input;
using static ZendeVio.Web.Models.Store.Output;
using static ZendeVio.Web.Models.User.Output;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;
using ZendeVio.Core.Su;
using Store = ZendeVio.Core.Entities.Store;

namespace ZendeVio.Web.WebApi
{
    public class AuthController : BaseApiController
    {
        private readonly IRepository<User> _userRepo;
        private readonly IRepository<Store> _storeRepo;
        private readonly IUserService _userService;
        private readonly IAuthService _authService;
        private readonly IStoreService _storeService;
        private readonly IMailModelService _mailModelService;
        private readonly ISmsModelService _smsModelService;


        /// <summary>
        /// All dependencies are injected and kept as they are. The repositories are used for direct
        /// entity reads and writes, and the services for store lookup, change logging, signup and
        /// profile update.
        /// </summary>
        public AuthController(
            IRepository<User> userRepo,
            IRepository<Store> storeRepo,
            IUserService userService,
            IAuthService authService,
            IStoreService storeService,
            IMailModelService mailModelService,
            ISmsModelService smsModelService
        )
        {
            this._userRepo = userRepo;
            this._storeRepo = storeRepo;
            this._userService = userService;
            this._authService = authService;
            this._storeService = storeService;
            this._mailModelService = mailModelService;
            this._smsModelService = smsModelService;
        }

        [HttpPost]
        public async Task<dynamic> Login([FromBody] Login postBody)
        {
            Debug.AppendLog("===== Web.WebApi.AuthController.Login =====");
            // Only the username is logged; the password never goes to the log.
            Debug.AppendLog("Username: " + postBody?.Username);

            try
            {
                // Username and password must each be non-blank after trimming. Each failure has
                // its own ApiStatus, as does an unknown user.
                if (postBody.Username == null || postBody.Username.Trim().Length == 0)
                    throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.UsernameError);

                if (postBody.Pwd == null || postBody.Pwd.Trim().Length == 0)
                    throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.PasswordError);

                // Matches the trimmed username among rows with no DeleteDatetime; SingleOrDefault
                // expects at most one such row.
                var user = await _userRepo.SingleOrDefaultAsync(r => r.DeleteDatetime == null && r.Username == postBody.Username.Trim());
                if (user == null)
                    throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.NotExistUser);

                // The stored hash is checked against the salt followed by the lowercased, trimmed
                // input, the same form UpdatePwd stores. So typing "Abc123" or "abc123 " gives the
                // same hash and both pass.
                if (CryptographicHelper.GetSHA256Hash(user.Salt + postBody.Pwd.ToLower().Trim()) != user.Hash)
                    throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.PasswordError);

                // Status 0 blocks login even with a correct password; Register creates accounts
                // with Status 1.
                if (user.Status == 0)
                    throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.LoginFail);

                var referrerCode = WU.ReadCookie(ClaimHelper._cookie_ReferrerCode);
                var store = await _storeService.GetByRefCode(referrerCode);
                if (store != null)
                {
                    // The log must be created before StoreId is reassigned below, because
                    // LastStoreId reads user.StoreId and would otherwise record the new store.
                    await _userService.CreateStoreChangeLog(new Core.Models.UserStoreChangeLog.Input.Create()
                    {
                        enType = Core.Enums.UserStoreChangeLog.Type.QRCode掃描,
                        UserId = user.Id,
                        LastStoreId = user.StoreId,
                        FinalStoreId = store.Id,
                        Memo = "QRCode掃描後登入"
                    });
                    user.StoreId = store.Id;
                    user.Type = 300; // 門市加盟
                }
                // The login count, the date and any store reassignment are saved in a single
                // UpdateAsync before the cookie sign-in.
                user.LastLoginDate = DateTime.Now;
                user.LoginCount += 1;
                await _userRepo.UpdateAsync(user, -user.Id);

                // The referrer cookie is overwritten once it has been read, whether or not it
                // named a store.
                WU.AddCookie(ClaimHelper._cookie_ReferrerCode, "", true);

                // Only type 200 gets the STORE role and every other type gets MEMBER. Because a
                // referrer store sets Type to 300 above, a type-200 user who logs in with a
                // referrer cookie is signed in as MEMBER.
                var roleClaim = "MEMBER";
                if (user.Type == 200)
                {
                    roleClaim = "STORE";
                }

                // The identity carries the user id as Sid and the role. A null Name becomes
                // "NoName" and a null Email an empty string, since a Claim value cannot be null.
                var claims = new List<Claim>
                {
                    new Claim(ClaimTypes.Sid, user.Id.ToString()),
                    new Claim(ClaimTypes.Name, user.Name ?? "NoName"),
                    new Claim(ClaimTypes.Email, user.Email ?? ""),
                    new Claim(ClaimTypes.Role, roleClaim)
                };
                // Default AuthenticationProperties leave IsPersistent false, so expiry follows the
                // cookie scheme's own settings.
                var claimsIdenity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
                await HttpContext.SignInAsync(
                    CookieAuthenticationDefaults.AuthenticationScheme,
                    new ClaimsPrincipal(claimsIdenity),
                    new AuthenticationProperties());

                Debug.AppendLog("Login Success!!");

                return Ok();
            }
            catch (Exception ex)
            {
                // Any failure, including the ApiStatus exceptions above, is logged and rethrown
                // unchanged, so the caller still gets the original exception.
                Debug.AppendLog(ex.ToString());

                throw;
            }
        }

        [HttpPost]
        public async Task<dynamic> Logout()
        {
            // Signs out of the same cookie scheme Login signs into; no user data is changed.
            await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            return Ok();
        }

        [HttpPost]
        public async Task<IActionResult> Register([FromBody] Core.Models.AuthService.Input.Signup postBody)
        {
            Debug.AppendLog("===== Web.WebApi.AuthController.Register =====");
            Debug.AppendLog("Mobile: " + postBody?.Mobile);

            try
            {
                // The mobile number becomes the username, so Login and VerifyCaptcha later find
                // this account by its mobile number. New accounts start active, with StoreId -1
                // unless a referrer store is found.
                postBody.Username = postBody.Mobile;
                postBody.Status = 1;
                postBody.StoreId = -1;
                var referrerCode = WU.ReadCookie(ClaimHelper._cookie_ReferrerCode);
                var store = await _storeService.GetByRefCode(referrerCode);
                // With a referrer store the account is created as type 300 under that store;
                // without one it is created as type 100.
                if (store != null)
                {
                    postBody.StoreId = store.Id;
                    postBody.Type = 300; // 門市加盟
                }
                else
                {
                    postBody.Type = 100;
                }

                // The change log needs the new user's id, so it can only be written after Signup
                // returns. LastStoreId is -1, matching the StoreId given to new accounts.
                var newUserId = await _authService.Signup(postBody, -1, true);
                if (store != null)
                {
                    await _userService.CreateStoreChangeLog(new Core.Models.UserStoreChangeLog.Input.Create()
                    {
                        enType = Core.Enums.UserStoreChangeLog.Type.QRCode掃描,
                        UserId = newUserId.Id,
                        LastStoreId = -1,
                        FinalStoreId = store.Id,
                        Memo = "QRCode掃描後註冊"
                    });
                }
                WU.AddCookie(ClaimHelper._cookie_ReferrerCode, "", true);
            }
            catch (Exception ex)
            {
                Debug.AppendLog(ex.ToString());
                throw;
            }

            return Ok();
        }

        [HttpGet]
        public async Task<dynamic> Me()
        {
            // The caller must have a positive id; otherwise NotLogin is thrown at the end.
            if (_user != null && _user.Id > 0)
            {
                Debug.AppendLog("AuthController.Me, GetOne: " + _user.Id.ToString());
                var user = await _userService.GetOne(_user.Id);
                Debug.AppendLog("AuthController.Me, StoreId: " + user.StoreId.ToString());
                Me dto = new Me();
                if (user != null)
                {
                    // Matching user fields are copied onto the Me dto. For type-200 users the
                    // store's names, market, address and the two Is_Cod flags are added, where a
                    // stored 1 means true.
                    ConvertHelper.Reflection(dto, user);
                    if (user.Type == 200)
                    {
                        var store = await _storeService.GetStore(user.StoreId);
                        dto.StoreShortName = store.ShortName;
                        dto.StoreName = store.Name;
                        dto.MarketName = store.MarketName;
                        dto.IsCodConsumableFee = store.Is_CodConsumableFee == 1;
                        dto.IsCodFreight = store.Is_CodFreight == 1;
                        dto.County = store.County;
                        dto.City = store.City;
                        dto.ZipCode = store.ZipCode;
                        dto.Address = store.Address;
                    }

                    // A signed-in user with a pending referrer code is reloaded, moved to the
                    // referrer store as type 300 and saved, and then the cookie is overwritten.
                    // The dto was filled before this step, so the response still shows the
                    // previous store and type.
                    var referrerCode = WU.ReadCookie(ClaimHelper._cookie_ReferrerCode);
                    var store2 = await _storeService.GetByRefCode(referrerCode);
                    if (store2 != null)
                    {
                        var userToScan = await _userRepo.FirstOrDefaultAsync(r => r.Id == _user.Id && r.DeleteDatetime == null);

                        await _userService.CreateStoreChangeLog(new Core.Models.UserStoreChangeLog.Input.Create()
                        {
                            enType = Core.Enums.UserStoreChangeLog.Type.QRCode掃描,
                            UserId = userToScan.Id,
                            LastStoreId = userToScan.StoreId,
                            FinalStoreId = store2.Id,
                            Memo = "QRCode掃描後登入"
                        });
                        userToScan.StoreId = store2.Id;
                        userToScan.Type = 300; // 門市加盟
                        await _userRepo.UpdateAsync(userToScan, -userToScan.Id);
                        WU.AddCookie(ClaimHelper._cookie_ReferrerCode, "", true);
                    }
                }

                return dto;
            }

            throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.NotLogin);
        }

        [HttpPatch]
        public async Task<IActionResult> Update([FromBody] Core.Models.AuthService.Input.Update patchBody)
        {
            // Only the caller's own record without a DeleteDatetime can be updated.
            var user = await _userRepo.SingleOrDefaultAsync(r => r.DeleteDatetime == null && r.Id == _user.Id);
            if (user == null)
                throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.NotExistUser);

            //全站權限,只能在後台調整
            patchBody.Status = user.Status;

            //開啟前台門市編輯
            if (user.Type == 200)
            {
                // Type-200 users edit their store's address here: the four address fields are
                // written to the store record, saved with the user's id.
                var store = await _storeRepo.SingleOrDefaultAsync(r => r.DeleteDatetime == null && r.Id == user.StoreId);
                if (store != null)
                {
                    store.County = patchBody.County;
                    store.City = patchBody.City;
                    store.ZipCode = patchBody.ZipCode;
                    store.Address = patchBody.Address;
                    await _storeRepo.UpdateAsync(store, (long)user.Id);
                }

                // These are nulled even when no store was found, so a type-200 user's address
                // fields never reach _authService.Update.
                patchBody.County = null;
                patchBody.City = null; 
                patchBody.ZipCode = null; 
                patchBody.Address = null;                
            }

            await _authService.Update(user, patchBody, -1);

            return Ok();
        }

        [HttpPatch]
        public async Task<IActionResult> UpdatePwd([FromBody] Core.Models.AuthService.Input.Update patchBody)
        {
            Debug.AppendLog("===== Web.WebApi.AuthController.UpdatePwd =====");
            Debug.AppendLog("UserId: " + _user?.Id);

            // Changes only the signed-in caller's password; Password2 is the only field read from
            // the body.
            User? user = await _userRepo.SingleOrDefaultAsync(r => r.DeleteDatetime == null && r.Id == _user.Id);
            if (user == null)
                throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.NotExistUser);

            if (patchBody.Password2 == null || patchBody.Password2.Trim().Length == 0)
                throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.PasswordError);

            // The complexity check runs on the lowercased, trimmed value, the same form that is
            // hashed below and compared in Login.
            if (!Core.Su.WU.VerifyComplexity(patchBody.Password2.ToLower().Trim()))
                throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.PasswordError);

            if (patchBody.Password2 != null && patchBody.Password2.Trim().Length > 0)
            {
                // A fresh salt is made for every change, and the hash is that salt followed by the
                // normalized password, matching the check in Login.
                user.Salt = CryptographicHelper.GetRandomNumber(6);
                user.Hash = CryptographicHelper.GetSHA256Hash(user.Salt + patchBody.Password2.ToLower().Trim());
            }

            await _userRepo.UpdateAsync(user, -1);

            return Ok();
        }

        /// <summary>
        /// 忘記密碼：發送簡訊驗證碼
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> SendResetCaptcha([FromBody] Core.Models.AuthService.Input.ResetPasswordCaptcha postBody)
        {
            // The body is handed straight to the auth service, which sends the captcha.
            await _authService.SendResetPasswordCaptcha(postBody);

            return Ok();
        }

        /// <summary>
        /// 忘記密碼：驗證簡訊驗證碼
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> VerifyCaptcha([FromBody] Verify postBody)
        {
            // Both fields must be non-blank. The captcha is compared exactly as sent, without
            // trimming, against the one stored on the user.
            if (postBody.Username == null || postBody.Username.Trim().Length == 0)
                throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.UsernameError);
            if (postBody.Captcha == null || postBody.Captcha.Trim().Length == 0)
                throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.CaptchaError);

            // Looks the user up by exact username. A captcha whose CaptchaExpireTime equals the
            // current time still passes, because only an earlier time counts as expired.
            var user = await _userRepo.SingleOrDefaultAsync(r => r.Username == postBody.Username);
            if (user == null)
                throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.UsernameError);

            //檢查驗證碼到期
            if (user.CaptchaExpireTime < DateTime.Now) 
                throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.CaptchaExpire);

            //檢查驗證碼相符
            if (user.Captcha != postBody.Captcha) 
                throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.CaptchaError);

            // A passing check changes nothing on the user; it only returns Ok.
            return Ok();
        }

        [HttpPost]
        public async Task<IActionResult> ResetPassword([FromBody] Core.Models.AuthService.Input.ResetPassword postBody)
        {
            // The body is handed to the auth service unchanged.
            await _authService.ResetPassword(postBody);

            return Ok();
        }

    }
}
