/*
 * Runs storefront sign-in flows against the WebFactory host, with NewCustomer giving a signed-in
 * client and its username. The first test follows one customer through Me, a profile edit, a
 * password change, sign-out and sign-in again, and checks the error codes for a stale password and
 * an unknown user. The second checks that passwords made only of letters or only of digits are
 * refused, both on change and on sign-up.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace ZendeVio.Tests.Web;

public class AuthTests : IClassFixture<WebFactory>
{
    private readonly WebFactory _web;
    public AuthTests(WebFactory web) => _web = web;

    [Fact]
    public async Task CustomerSignsUpSignsInEditsProfileChangesPasswordAndSignsOut()
    {
        var (client, username) = await _web.NewCustomer();
        var me = JsonDocument.Parse(await client.GetStringAsync("/api/Auth/Me")).RootElement;
        Assert.Equal(username, me.GetProperty("username").GetString());

        // The profile form sends back the Id and StoreId that Me gave.
        var id = me.GetProperty("id").GetInt64();
        // The payload sends the id that Me returned and storeId -1.
        var r = await client.PatchAsJsonAsync("/api/Auth/Update", new { id, storeId = -1, name = "Renamed", mobile = username, city = "Taipei" });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        Assert.Contains("Renamed", await client.GetStringAsync("/api/Auth/Me"));

        // password2 carries the new password.
        r = await client.PatchAsJsonAsync("/api/Auth/UpdatePwd", new { id, storeId = -1, password2 = "xyz789", name = "Renamed", mobile = username });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        r = await client.PostAsync("/api/Auth/Logout", null);
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        Assert.NotEqual(HttpStatusCode.OK, (await client.GetAsync("/api/Auth/Me")).StatusCode);

        r = await client.PostAsJsonAsync("/api/Auth/Login", new { username, pwd = "abc123" });
        // The old password is now refused with 650.
        Assert.Equal(650, await OrderFlow.ErrorCode(r));
        // An unknown username gives 405, even with the right password.
        Assert.Equal(405, await OrderFlow.ErrorCode(await client.PostAsJsonAsync("/api/Auth/Login", new { username = username + "9", pwd = "XYZ789" })));
        // The new password typed in upper case is accepted, so case does not matter when the
        // password is checked.
        r = await client.PostAsJsonAsync("/api/Auth/Login", new { username, pwd = "XYZ789" });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
    }

    [Fact]
    public async Task PasswordsWithoutLettersAndDigitsAreRefused()
    {
        var (client, username) = await _web.NewCustomer();
        // A password of letters only is rejected with 400.
        var r = await client.PatchAsJsonAsync("/api/Auth/UpdatePwd", new { password2 = "abcdefg", name = "N", mobile = username });
        Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
        // A digits-only password makes sign-up fail.
        var signup = await client.PostAsJsonAsync("/api/Auth/Register", new { username = "0900000001", mobile = "0900000001", password = "123456", name = "N" });
        Assert.NotEqual(HttpStatusCode.OK, signup.StatusCode);
    }
}
