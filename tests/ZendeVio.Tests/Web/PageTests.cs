using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using ZendeVio.Core.Constants;
using ZendeVio.Core.Entities;
using ZendeVio.Infrastructure.Data.Repositories;

namespace ZendeVio.Tests.Web;

/// <summary> The storefront's HTML pages. </summary>
public class PageTests : IClassFixture<WebFactory>
{
    private readonly WebFactory _web;
    public PageTests(WebFactory web) => _web = web;

    [Fact]
    public async Task HomePlacesTheContactSettingsInTheMasterAndDropsTheEmptyOnes()
    {
        // An eight-character random tag makes each asserted value unique to this run.
        var tag = Guid.NewGuid().ToString("N")[..8];
        // Phone is set empty and fax to a single space; both count as empty and must leave no
        // label on the page.
        var old = await SetConfigs(new()
        {
            [SYS_CONFIG.官網聯絡我們_地址] = "Addr" + tag,
            [SYS_CONFIG.官網聯絡我們_信箱] = tag + "@example.test",
            [SYS_CONFIG.官網聯絡我們_電話] = "",
            [SYS_CONFIG.官網聯絡我們_傳真] = " ",
            [SYS_CONFIG.官網_Copyright] = "C" + tag,
        });
        try
        {
            var r = await _web.CreateClient().GetAsync("/");
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            Assert.StartsWith("text/html", r.Content.Headers.ContentType?.ToString());
            var html = await r.Content.ReadAsStringAsync();
            Assert.Contains("<p>地址：Addr" + tag + "</p>", html);
            Assert.Contains(tag + "@example.test", html);
            Assert.Contains("C" + tag, html);
            Assert.DoesNotContain("電話", html);
            Assert.DoesNotContain("傳真", html);
            // No brace survives in the page, so every placeholder was filled.
            Assert.DoesNotContain("{", html);
        }
        finally
        {
            // Restoring writes the old values back; a key that had no row keeps one with an empty
            // value.
            await SetConfigs(old);
        }
    }

    [Fact]
    public async Task StoreReferralLinkSetsTheCookieThatLoginReads()
    {
        var store = await TestData.NewStore((await TestData.NewMarket()).Id);
        // The code in the link is encoded from the store's id and its referrer code.
        var code = ZendeVio.Core.Helpers.StoreHelper.GetReferrerCodeEncode(store.Id, store.ReferrerCode);
        var (client, username) = await _web.NewCustomer();
        // Signing out first makes the later Login the step that reads the cookie.
        await client.PostAsync("/api/Auth/Logout", null);

        var r = await client.GetAsync("/storeref/" + code);
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        // The referral page sets _ar_referrerCode to the code exactly as given in the link.
        Assert.Contains(r.Headers.GetValues("Set-Cookie"), c => c.StartsWith("_ar_referrerCode=" + code + ";"));
        Assert.Contains("</html>", await r.Content.ReadAsStringAsync());

        r = await client.PostAsJsonAsync("/api/Auth/Login", new { username, pwd = "abc123" });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        var me = JsonDocument.Parse(await client.GetStringAsync("/api/Auth/Me")).RootElement;
        // After login, Me reports the store's id and account type 300.
        Assert.Equal(store.Id, me.GetProperty("storeId").GetInt64());
        Assert.Equal(300, me.GetProperty("type").GetInt32());
    }

    /// <summary> Sets each SysConfig value (adding the row when missing) and gives back the values it replaced. </summary>
    private static async Task<Dictionary<string, string>> SetConfigs(Dictionary<string, string> values)
    {
        using var db = TestDb.Context();
        var repo = new EFRepository<SysConfig>(db);
        var old = new Dictionary<string, string>();
        foreach (var (key, value) in values)
        {
            var row = await repo.FirstOrDefaultAsync(x => x.Key == key);
            // A missing row is remembered as empty, which a later restore then writes as a new
            // empty value.
            old[key] = row?.Value ?? "";
            if (row == null)
            {
                // New rows are created modifiable.
                await repo.AddAsync(new SysConfig { Key = key, Value = value, Modiable = true }, -1);
            }
            else
            {
                row.Value = value;
                await repo.UpdateAsync(row, -1);
            }
        }
        return old;
    }
}
