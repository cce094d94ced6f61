using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace ZendeVio.Tests.Admin;

/// <summary>
/// Makes catalogue rows (category, freight type, product, market and store prices, stock) through the back-office's own
/// HTTP API, for any back-office test. The client is one that AdminFactory.SignedIn() gave. Names are unique per call.
/// </summary>
public static class Catalogue
{
    public record Product(long Id, string Name, string ProductCode, long CategoryId, long FreightTypeId, int MonthlyCharge, int WeeklyCharge);

    /// <summary> Asserts a 200 and returns the JSON body (an empty body gives a JsonValueKind.Undefined element). </summary>
    public static async Task<JsonElement> Ok(HttpResponseMessage r)
    {
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.StatusCode == HttpStatusCode.OK, $"{r.RequestMessage?.Method} {r.RequestMessage?.RequestUri} -> {(int)r.StatusCode} {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary> Asserts the wrapped error answer (400 with IsSuccess false) and returns its Code. </summary>
    public static async Task<int> Error(HttpResponseMessage r)
    {
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.StatusCode == HttpStatusCode.BadRequest, $"{r.RequestMessage?.RequestUri} -> {(int)r.StatusCode} {text}");
        var body = JsonDocument.Parse(text).RootElement;
        Assert.False(body.GetProperty("IsSuccess").GetBoolean());
        return body.GetProperty("Code").GetInt32();
    }

    public static async Task<JsonElement> Get(HttpClient admin, string url) => await Ok(await admin.GetAsync(url));
    public static async Task<JsonElement> Post(HttpClient admin, string url, object body) => await Ok(await admin.PostAsJsonAsync(url, body));
    public static async Task<JsonElement> Patch(HttpClient admin, string url, object body) => await Ok(await admin.PatchAsJsonAsync(url, body));
    public static async Task<JsonElement> Delete(HttpClient admin, string url) => await Ok(await admin.DeleteAsync(url));

    /// <summary> /api/ProductCategory/Create, then its id by name from GetList. </summary>
    public static async Task<long> NewCategory(HttpClient admin, long? parentId = null, short status = 1, string name = null)
    {
        name ??= TestData.Unique("Cat");
        await Post(admin, "/api/ProductCategory/Create", new { parentId, sort = 1, name, status });
        var list = await Get(admin, "/api/ProductCategory/GetList?keyword=" + Uri.EscapeDataString(name));
        return list.EnumerateArray().Single(c => c.GetProperty("name").GetString() == name).GetProperty("id").GetInt64();
    }

    /// <summary> /api/FreightType/Create, then its id by name from GetList. </summary>
    public static async Task<long> NewFreightType(HttpClient admin, string name = null)
    {
        name ??= TestData.Unique("FT");
        await Post(admin, "/api/FreightType/Create", new { name, status = 1 });
        var list = await Get(admin, "/api/FreightType/GetList");
        return list.EnumerateArray().Single(t => t.GetProperty("name").GetString() == name).GetProperty("id").GetInt64();
    }

    /// <summary> /api/ProductMain/Create; type 100 單品, 200 組合. Status 1 is on the shelf. </summary>
    public static async Task<Product> NewProduct(HttpClient admin, long categoryId, long freightTypeId, int monthly = 1000, int weekly = 300,
        int type = 100, short status = 1, string name = null)
    {
        name ??= TestData.Unique("Product");
        var code = TestData.Unique("P");
        var p = await Post(admin, "/api/ProductMain/Create", new
        {
            enProductType = type, categoryId, sort = 1, name, productCode = code, modelNo = TestData.Unique("M"), freightTypeId,
            salePrice = monthly * 10, monthlyCharge = monthly, weeklyCharge = weekly, salePriceCost = monthly * 5, monthlyCost = monthly / 2,
            weeklyCost = weekly / 2, deposit = 0, consumableFee = 0, coverImage = "cover.jpg", pictures = new[] { "a.jpg" },
            brief = "brief", content = "content", status,
        });
        return new Product(p.GetProperty("id").GetInt64(), name, code, categoryId, freightTypeId, monthly, weekly);
    }

    /// <summary> /api/MarketProductPrice/AddProduct, then Update of that row to the given rent; returns the price row id. </summary>
    public static Task<long> MarketPrice(HttpClient admin, long marketId, long productId, int monthly, int weekly) =>
        Price(admin, "MarketProductPrice", "marketId", marketId, productId, monthly, weekly);

    /// <summary> /api/StoreProductPrice/AddProduct, then Update of that row to the given rent; returns the price row id. </summary>
    public static Task<long> StorePrice(HttpClient admin, long storeId, long productId, int monthly, int weekly) =>
        Price(admin, "StoreProductPrice", "storeId", storeId, productId, monthly, weekly);

    /// <summary> The priced rows of a market or store ("MarketProductPrice"/"StoreProductPrice") for one product. </summary>
    public static async Task<List<JsonElement>> PriceRows(HttpClient admin, string controller, string ownerKey, long ownerId, long productId)
    {
        var page = await Get(admin, $"/api/{controller}/GetList?currentPage=1&pageSize=1000&{ownerKey}={ownerId}");
        return page.GetProperty("list").EnumerateArray().Where(r => r.GetProperty("productId").GetInt64() == productId).ToList();
    }

    private static async Task<long> Price(HttpClient admin, string controller, string ownerKey, long ownerId, long productId, int monthly, int weekly)
    {
        await Post(admin, $"/api/{controller}/AddProduct", new Dictionary<string, object> { [ownerKey] = ownerId, ["list"] = new[] { productId } });
        var id = (await PriceRows(admin, controller, ownerKey, ownerId, productId)).Single().GetProperty("id").GetInt64();
        await Patch(admin, $"/api/{controller}/Update", new Dictionary<string, object>
        {
            ["id"] = id, [ownerKey] = ownerId, ["productId"] = productId, ["salePrice"] = monthly * 10, ["monthlyCharge"] = monthly,
            ["weeklyCharge"] = weekly, ["salePriceCost"] = monthly * 5, ["monthlyCost"] = monthly / 2, ["weeklyCost"] = weekly / 2,
        });
        return id;
    }

    /// <summary>
    /// count items of the product through /api/Stock/Create (status 100 可租用; the back-office puts them in the warehouse, StoreId -1),
    /// then their ids by property number from GetStockList. Returns (id, propertyNo) in order of creation.
    /// </summary>
    public static async Task<List<(long id, string propertyNo)>> NewStocks(HttpClient admin, long productId, int count, short status = 100, long? seatWidthAttrId = null)
    {
        var made = new List<(long, string)>();
        for (var i = 0; i < count; i++)
        {
            var propertyNo = TestData.Unique("PN");
            await Post(admin, "/api/Stock/Create", new { productId, propertyNo, seatWidthAttrId, coverImage = "", ablNo = TestData.Unique("A"), status, remark = "" });
            var page = await Post(admin, "/api/Stock/GetStockList", new { productId, keyword = propertyNo, currentPage = 1, pageSize = 10 });
            made.Add((page.GetProperty("list").EnumerateArray().Single().GetProperty("id").GetInt64(), propertyNo));
        }
        return made;
    }
}
