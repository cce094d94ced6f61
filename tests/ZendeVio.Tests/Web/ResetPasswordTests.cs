/*
 * Tests the forgotten-password flow and the TEST helper endpoints. A captcha goes by SMS to a
 * customer or by mail to store staff, and is read back from the captured message. It is then
 * verified and used to set a new password, after which a login shows which password works.
 * Refusals come as 400 with a numeric Code in the body, which Code extracts. One test expires the
 * captcha by editing the user row directly.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;
using ZendeVio.Core.Entities;
using ZendeVio.Infrastructure.Data.Repositories;

namespace ZendeVio.Tests.Web;

/// <summary> Forgot password (Auth/SendResetCaptcha, VerifyCaptcha, ResetPassword) and the TEST hooks. </summary>
public class ResetPasswordTests : IClassFixture<WebFactory>
{
    private readonly WebFactory _web;
    public ResetPasswordTests(WebFactory web) => _web = web;

    /// <summary>
    /// Asserts the 400 status first, then reads the Code property of the JSON error body.
    /// </summary>
    public static async Task<int> Code(HttpResponseMessage r)
    {
        Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
        return JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement.GetProperty("Code").GetInt32();
    }

    /// <summary>
    /// Takes the first standalone five-digit number in the message, and gives an empty string when
    /// there is none.
    /// </summary>
    private static string CaptchaIn(string body) => Regex.Match(body, @"\b\d{5}\b").Value;

    [Fact]
    public async Task CustomerGetsCaptchaBySmsVerifiesItAndSignsInWithTheNewPassword()
    {
        var user = await TestData.NewUser(100, -1);
        var client = _web.CreateClient();
        var r = await client.PostAsJsonAsync("/api/Auth/SendResetCaptcha", new { username = user.Username });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        // The SMS sent to the username holds the captcha and a link.
        var sms = await StandIns.LastSms(user.Username);
        var captcha = CaptchaIn(sms);
        Assert.Contains("http://", sms);

        // A five-digit code that is sure to differ from the real one.
        var wrong = captcha == "12345" ? "54321" : "12345";
        // A wrong captcha gives 671, here and again on ResetPassword.
        Assert.Equal(671, await Code(await client.PostAsJsonAsync("/api/Auth/VerifyCaptcha", new { username = user.Username, captcha = wrong })));
        // Verifying does not use the captcha up: the same one still sets the password below.
        r = await client.PostAsJsonAsync("/api/Auth/VerifyCaptcha", new { username = user.Username, captcha });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        Assert.Equal(671, await Code(await client.PostAsJsonAsync("/api/Auth/ResetPassword", new { username = user.Username, captcha = wrong, password = "new456" })));
        // A password of letters only is refused with 650, even with the right captcha.
        Assert.Equal(650, await Code(await client.PostAsJsonAsync("/api/Auth/ResetPassword", new { username = user.Username, captcha, password = "letters" })));
        r = await client.PostAsJsonAsync("/api/Auth/ResetPassword", new { username = user.Username, captcha, password = "New456" });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);

        Assert.NotEqual(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/Auth/Login", new { username = user.Username, pwd = "abc123" })).StatusCode);
        // The old password no longer signs in, while the all-lowercase spelling of the new one
        // does.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/Auth/Login", new { username = user.Username, pwd = "new456" })).StatusCode);
    }

    [Fact]
    public async Task StoreStaffGetsCaptchaByMailAndResetsPassword()
    {
        var (_, _, staff) = await TestData.NewShop();
        var client = _web.CreateClient();
        // The username is sent in upper case and still finds the staff account.
        var r = await client.PostAsJsonAsync("/api/Auth/SendResetCaptcha", new { username = staff.Username.ToUpper() });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        var mail = await StandIns.LastMail(staff.Username);
        // Staff get the captcha by mail rather than SMS, and the subject carries the reset title.
        Assert.Contains("密碼變更驗證", mail.Subject);
        var captcha = CaptchaIn(mail.HtmlBody);
        Assert.Contains("ZendeVio", mail.HtmlBody);
        // No brace is left in the HTML, so every placeholder was filled.
        Assert.DoesNotContain("{", mail.HtmlBody);

        r = await client.PostAsJsonAsync("/api/Auth/ResetPassword", new { username = staff.Username, captcha, password = "Staff789" });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        // Again the all-lowercase spelling of the new password signs in.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/Auth/Login", new { username = staff.Username, pwd = "staff789" })).StatusCode);
    }

    [Fact]
    public async Task ExpiredCaptchaAndUnknownUsersAreRefused()
    {
        var user = await TestData.NewUser(100, -1);
        var client = _web.CreateClient();
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/Auth/SendResetCaptcha", new { username = user.Username })).StatusCode);
        string captcha;
        using (var db = TestDb.Context())
        {
            var repo = new EFRepository<User>(db);
            var row = await repo.GetByKeyAsync(user.Id);
            // Reads the issued captcha straight from the row and backdates its expiry by one
            // minute.
            captcha = row.Captcha;
            row.CaptchaExpireTime = DateTime.Now.AddMinutes(-1);
            await repo.SaveChangeAsync();
        }
        // An expired captcha gives 672 on both endpoints, and since nothing was reset the old
        // password still works.
        Assert.Equal(672, await Code(await client.PostAsJsonAsync("/api/Auth/VerifyCaptcha", new { username = user.Username, captcha })));
        Assert.Equal(672, await Code(await client.PostAsJsonAsync("/api/Auth/ResetPassword", new { username = user.Username, captcha, password = "New456" })));
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/Auth/Login", new { username = user.Username, pwd = "abc123" })).StatusCode);

        // An unknown username gives 404 when sending and 649 when verifying.
        Assert.Equal(404, await Code(await client.PostAsJsonAsync("/api/Auth/SendResetCaptcha", new { username = "0800000000x" })));
        Assert.Equal(649, await Code(await client.PostAsJsonAsync("/api/Auth/VerifyCaptcha", new { username = "0800000000x", captcha })));
    }

    [Fact]
    public async Task TestHooksQueryPointsAndSendTheResetBodies()
    {
        var user = await TestData.NewUser(100, -1);
        var (_, _, staff) = await TestData.NewShop();
        var client = _web.CreateClient();
        var points = await client.GetStringAsync("/api/TEST/SmQuery");
        // SmQuery answers with a bare number.
        Assert.Matches(@"^\d+$", points);

        var r = await client.GetAsync("/api/TEST/SendResetPasswordSmsBody?username=" + user.Username);
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        Assert.Contains("驗證碼", await StandIns.LastSms(user.Username));
        // Sending one SMS must lower that number.
        Assert.True(int.Parse(await client.GetStringAsync("/api/TEST/SmQuery")) < int.Parse(points));

        // The mail body comes back in the response with the {Captcha} placeholder replaced.
        var body = await client.GetStringAsync("/api/TEST/SendResetPasswordMailBody?username=" + Uri.EscapeDataString(staff.Username));
        Assert.Contains("密碼", body);
        Assert.DoesNotContain("{Captcha}", body);
    }
}
