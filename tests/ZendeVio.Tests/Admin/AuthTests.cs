/*
 * Checks cookie sign-in against the seeded account. A signed-in client reads its own record and
 * two permission flags, logs out and is then refused. A wrong password leaves the client signed
 * out.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace ZendeVio.Tests.Admin;

public class AuthTests : IClassFixture<AdminFactory>
{
    private readonly AdminFactory _admin;
    public AuthTests(AdminFactory admin) => _admin = admin;

    [Fact]
    public async Task SeededAccountSignsInReadsMeAndPassesPermissionChecks()
    {
        var client = await _admin.SignedIn();
        var me = JsonDocument.Parse(await client.GetStringAsync("/api/Auth/Me")).RootElement;
        // The seeded account is id 1 and a system manager, so both flag endpoints below return the
        // bare text true.
        Assert.Equal(1, me.GetProperty("id").GetInt64());
        Assert.True(me.GetProperty("isSystemManager").GetBoolean());
        Assert.Equal("true", await client.GetStringAsync("/api/Auth/IsSystemManager"));
        Assert.Equal("true", await client.GetStringAsync("/api/Auth/IsAuthModifyProduct"));
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/Auth/Logout", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/Auth/Me")).StatusCode);
    }

    [Fact]
    public async Task WrongPasswordIsRefusedAndNoCookieGets401()
    {
        // SignedIn(null) gives a client that is not signed in, and the refused login below must
        // not change that.
        var client = await _admin.SignedIn(null);
        var r = await client.PostAsJsonAsync("/api/Auth/Login", new { username = "admin", password = "Wrong#2026" });
        Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/Auth/Me")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/Auth/GetAuthCodeCount")).StatusCode);
    }
}
