/*
 * Checks that products, stock and prices set through the back-office host appear in the web host's
 * catalogue, with both hosts reached through their own clients. The test builds a product with
 * three items, a market with a priced and an unpriced store, and an unrelated shop. It then reads
 * the catalogue anonymously and as staff of each store to trace the price fallback from store to
 * market to product.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;
using ZendeVio.Tests.Web;
using static ZendeVio.Tests.Admin.Catalogue;

namespace ZendeVio.Tests.Admin;

/// <summary> What the back-office makes is what the storefront's catalogue shows, priced per store and market. </summary>
public class StorefrontTests : IClassFixture<AdminFactory>, IClassFixture<WebFactory>
{
    private readonly AdminFactory _admin;
    private readonly WebFactory _web;
    public StorefrontTests(AdminFactory admin, WebFactory web) => (_admin, _web) = (admin, web);

    /// <summary>
    /// Signs a user in on the web host with a cookie-keeping client, so later calls carry the
    /// session. It logs in with the password abc123 that the test users share.
    /// </summary>
    private async Task<HttpClient> Staff(string username)
    {
        var client = _web.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = true });
        Assert.Equal(System.Net.HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/Auth/Login", new { username, pwd = "abc123" })).StatusCode);
        return client;
    }

    [Fact]
    public async Task StorefrontListsTheProductWithItsStockAndPricesItStoreFirstThenMarket()
    {
        var admin = await _admin.SignedIn();
        var cat = await NewCategory(admin);
        var p = await NewProduct(admin, cat, await NewFreightType(admin), monthly: 1000, weekly: 300);
        var stocks = await NewStocks(admin, p.Id, 3);
        // The third item goes to status 700, so only two stay available.
        await Patch(admin, "/api/Stock/Update", new { id = stocks[2].id, productId = p.Id, propertyNo = stocks[2].propertyNo, status = 700 });
        // The store from this shop gets prices and the second store in the same market gets none.
        // The third value of another shop is a user outside this market.
        var (market, priced, _) = await TestData.NewShop();
        var unpriced = await TestData.NewStore(market.Id);
        var (_, _, elsewhere) = await TestData.NewShop();
        await MarketPrice(admin, market.Id, p.Id, 900, 250);
        // The store sets a monthly rent of 700 and a weekly rent of 0. The 0 makes the weekly rent
        // fall back to the market's 250.
        await StorePrice(admin, priced.Id, p.Id, 700, 0);

        // An anonymous client sees the product's base data and its available count.
        var page = JsonDocument.Parse(await _web.CreateClient().GetStringAsync($"/api/ProductMain/GetList?parCate={cat}")).RootElement;
        var listed = page.GetProperty("list").EnumerateArray().Single();
        Assert.Equal(p.Id, listed.GetProperty("id").GetInt64());
        Assert.Equal(p.Name, listed.GetProperty("name").GetString());
        Assert.Equal(2, listed.GetProperty("availableQty").GetInt32());

        // Creates a user of the given store unless a username is passed, then reads the product's
        // rents as that user sees them.
        async Task<(int monthly, int weekly)> Rent(long storeId, string username = null)
        {
            username ??= (await TestData.NewUser(200, storeId)).Username;
            var one = JsonDocument.Parse(await (await Staff(username)).GetStringAsync($"/api/ProductMain/GetOne?id={p.Id}")).RootElement;
            return (one.GetProperty("monthlyCharge").GetInt32(), one.GetProperty("weeklyCharge").GetInt32());
        }
        // The store's own rent, the market's where the store sets none (0), the product's where neither prices it.
        Assert.Equal((700, 250), await Rent(priced.Id));
        Assert.Equal((900, 250), await Rent(unpriced.Id));
        // Store id 0 goes unused because the other shop's user is passed in. Neither that user's
        // store nor its market prices the product, so the product's own 1000 and 300 apply.
        Assert.Equal((1000, 300), await Rent(0, elsewhere.Username));

        // Stock sent to cleaning no longer counts; a deleted product leaves the shelf.
        await Patch(admin, "/api/Stock/Update", new { id = stocks[1].id, productId = p.Id, propertyNo = stocks[1].propertyNo, status = 700 });
        // With two items at 700, one stays available.
        Assert.Equal(1, JsonDocument.Parse(await _web.CreateClient().GetStringAsync($"/api/ProductMain/GetList?parCate={cat}")).RootElement
            .GetProperty("list")[0].GetProperty("availableQty").GetInt32());
        await Delete(admin, $"/api/ProductMain/Delete?id={p.Id}");
        Assert.Equal(0, JsonDocument.Parse(await _web.CreateClient().GetStringAsync($"/api/ProductMain/GetList?parCate={cat}")).RootElement
            .GetProperty("pager").GetProperty("totalRecord").GetInt32());
    }
}
