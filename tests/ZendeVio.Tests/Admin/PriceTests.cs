/*
 * Runs one price scenario against the per-market and the per-store price controllers, each theory
 * row pairing a controller with the JSON key that names its owner. Products are copied into the
 * owner's price list, then listed, edited singly and in bulk, and deleted. The checks show that
 * copying skips deleted and already present products, and that a bulk update with one bad row
 * changes nothing.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using static ZendeVio.Tests.Admin.Catalogue;

namespace ZendeVio.Tests.Admin;

/// <summary> Prices per market and per store (the storefront's use of them is in StorefrontTests). </summary>
public class PriceTests : IClassFixture<AdminFactory>
{
    private readonly AdminFactory _admin;
    public PriceTests(AdminFactory admin) => _admin = admin;

    [Theory]
    [InlineData("MarketProductPrice", "marketId")]
    [InlineData("StoreProductPrice", "storeId")]
    public async Task PricesCopyTheCatalogueOnceAndUpdateAllOrNothing(string controller, string ownerKey)
    {
        var admin = await _admin.SignedIn();
        var market = await TestData.NewMarket();
        // For the store row the owner is a new store inside the new market; for the market row it
        // is the market itself.
        var owner = ownerKey == "marketId" ? market.Id : (await TestData.NewStore(market.Id)).Id;
        var (cat, type) = (await NewCategory(admin), await NewFreightType(admin));
        var (a, b, gone) = (await NewProduct(admin, cat, type, monthly: 1000, weekly: 300), await NewProduct(admin, cat, type, monthly: 2000), await NewProduct(admin, cat, type));
        await Delete(admin, $"/api/ProductMain/Delete?id={gone.Id}");
        // Bodies are built as dictionaries because the owner key's JSON name depends on the theory
        // row, and an anonymous type cannot vary a property name.
        Dictionary<string, object> Body(params (string k, object v)[] kv) => kv.ToDictionary(x => x.k, x => x.v);
        string List(string query = "") => $"/api/{controller}/GetList?currentPage=1&pageSize=10&{ownerKey}={owner}" + query;

        Assert.Equal(404, await Error(await admin.PostAsJsonAsync($"/api/{controller}/AddProduct", Body((ownerKey, -5L), ("list", new[] { a.Id })))));
        Assert.Equal(470, await Error(await admin.PostAsJsonAsync($"/api/{controller}/AddProduct", Body((ownerKey, owner), ("list", new long[0])))));
        // The deleted product is sent alongside a, and the next call repeats a; the listing
        // afterwards holds only a and b, once each, so deleted and duplicate ids are both skipped.
        await Post(admin, $"/api/{controller}/AddProduct", Body((ownerKey, owner), ("list", new[] { a.Id, gone.Id })));
        await Post(admin, $"/api/{controller}/AddProduct", Body((ownerKey, owner), ("list", new[] { a.Id, b.Id })));
        var rows = (await Get(admin, List())).GetProperty("list").EnumerateArray().ToList();
        Assert.Equal(new[] { a.Id, b.Id }, rows.Select(r => r.GetProperty("productId").GetInt64()));
        // Copied rows start from the catalogue values: a was made with monthly 1000 and weekly
        // 300, and its sale price is expected to be 10000.
        Assert.Equal((1000, 300, 10000), (rows[0].GetProperty("monthlyCharge").GetInt32(), rows[0].GetProperty("weeklyCharge").GetInt32(), rows[0].GetProperty("salePrice").GetInt32()));
        Assert.Equal(new[] { b.Id }, (await Get(admin, List("&keyword=" + b.ProductCode))).GetProperty("list").EnumerateArray().Select(r => r.GetProperty("productId").GetInt64()));
        var (idA, idB) = (rows[0].GetProperty("id").GetInt64(), rows[1].GetProperty("id").GetInt64());

        object Price(long id, long productId, int monthly) => Body(("id", id), (ownerKey, owner), ("productId", productId), ("monthlyCharge", monthly), ("weeklyCharge", 1));
        await Patch(admin, $"/api/{controller}/Update", Price(idA, a.Id, 900));
        // Row -1 does not exist, so the whole batch fails with 404; b's monthly charge stays 2000
        // and a keeps the 900 set singly.
        Assert.Equal(404, await Error(await admin.PatchAsJsonAsync($"/api/{controller}/UpdateAll", new[] { Price(idB, b.Id, 1), Price(-1, a.Id, 1) })));
        Assert.Equal(new[] { 900, 2000 }, (await Get(admin, List())).GetProperty("list").EnumerateArray().Select(r => r.GetProperty("monthlyCharge").GetInt32()));
        await Patch(admin, $"/api/{controller}/UpdateAll", new[] { Price(idA, a.Id, 950), Price(idB, b.Id, 1950) });
        rows = (await Get(admin, List())).GetProperty("list").EnumerateArray().ToList();
        Assert.Equal(new[] { 950, 1950 }, rows.Select(r => r.GetProperty("monthlyCharge").GetInt32()));

        await Delete(admin, $"/api/{controller}/Delete?id={idA}");
        // Deleting the same row twice gives 404, and so does updating it afterwards.
        Assert.Equal(404, await Error(await admin.DeleteAsync($"/api/{controller}/Delete?id={idA}")));
        Assert.Equal(new[] { idB }, (await Get(admin, List())).GetProperty("list").EnumerateArray().Select(r => r.GetProperty("id").GetInt64()));
        Assert.Equal(404, await Error(await admin.PatchAsJsonAsync($"/api/{controller}/Update", Price(idA, a.Id, 1))));
    }
}
