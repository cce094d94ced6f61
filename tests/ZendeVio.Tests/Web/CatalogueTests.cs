/*
 * Exercises the storefront catalogue endpoints with rows that TestData writes straight into the
 * test database. The tests check the category tree's order and its status filter, the product
 * list's paging, filters and keyword search, and product detail with its relation lists and seat
 * widths. They also check how the reported stock depends on the product type and on who is
 * viewing: an anonymous or customer client, store staff, or a customer referred by a store.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace ZendeVio.Tests.Web;

/// <summary> Categories, product list and product detail. </summary>
public class CatalogueTests : IClassFixture<WebFactory>
{
    private readonly WebFactory _web;
    public CatalogueTests(WebFactory web) => _web = web;

    /// <summary>
    /// Parses a response body and returns its root element.
    /// </summary>
    private static JsonElement Json(string s) => JsonDocument.Parse(s).RootElement;

    [Fact]
    public async Task CategoriesAndProductListFilterAndPage()
    {
        var freightType = await TestData.NewFreightType();
        var parent = await TestData.NewCategory();
        // c1 has Sort 2 and c2 has Sort 1, so the tree lists c2 before c1.
        var c1 = await TestData.Add(new ZendeVio.Core.Entities.ProductCategory { ParentId = parent.Id, Name = TestData.Unique("C1"), Status = 1, Sort = 2 });
        var c2 = await TestData.Add(new ZendeVio.Core.Entities.ProductCategory { ParentId = parent.Id, Name = TestData.Unique("C2"), Status = 1, Sort = 1 });
        // A disabled subcategory: its product is left out of the lists, and GetOne on it answers
        // 400.
        var off = await TestData.NewCategory(parent.Id, status: 0);
        var key = TestData.Unique("kw");
        var p1 = await TestData.NewProduct(c1.Id, freightType.Id, name: "Bed " + key);
        // p2 has a weekly charge of 0, and it is the product missing from the periodType=100
        // result.
        var p2 = await TestData.NewProduct(c1.Id, freightType.Id, weekly: 0);
        var p3 = await TestData.NewProduct(c2.Id, freightType.Id);
        // An off-shelf product in an enabled category, which no listing should show.
        await TestData.NewProduct(c1.Id, freightType.Id, status: 0);
        await TestData.NewProduct(off.Id, freightType.Id);
        await TestData.NewStocks(p1.Id, 3);
        // This item at status 400 is not counted, so p1's availableQty stays 3.
        await TestData.NewStocks(p1.Id, 1, status: 400);

        var client = _web.CreateClient();
        // Single picks this test's parent from all the top-level categories in the database.
        var tree = Json(await client.GetStringAsync("/api/ProductCategory/GetList")).EnumerateArray().Single(c => c.GetProperty("id").GetInt64() == parent.Id);
        Assert.Equal(new[] { c2.Id, c1.Id }, tree.GetProperty("list").EnumerateArray().Select(c => c.GetProperty("id").GetInt64()));
        Assert.Equal(c1.Name, Json(await client.GetStringAsync($"/api/ProductCategory/GetOne?id={c1.Id}")).GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"/api/ProductCategory/GetOne?id={off.Id}")).StatusCode);

        async Task<(int total, long[] ids, JsonElement page)> List(string query)
        {
            var page = Json(await client.GetStringAsync("/api/ProductMain/GetList?" + query));
            return (page.GetProperty("pager").GetProperty("totalRecord").GetInt32(), page.GetProperty("list").EnumerateArray().Select(p => p.GetProperty("id").GetInt64()).ToArray(), page);
        }
        // Three listed products with a page size of 2 split into pages of 2 and 1, together in the
        // order p1, p2, p3.
        var (total, first, _) = await List($"parCate={parent.Id}&pageSize=2&currentPage=1");
        var (_, second, _) = await List($"parCate={parent.Id}&pageSize=2&currentPage=2");
        Assert.Equal(3, total);
        Assert.Equal(new[] { p1.Id, p2.Id, p3.Id }, first.Concat(second));
        Assert.Equal(new[] { p3.Id }, (await List($"parCate={parent.Id}&cate={c2.Id}")).ids);
        Assert.Equal(new[] { p1.Id, p3.Id }, (await List($"parCate={parent.Id}&periodType=100")).ids);
        // An upper-cased keyword still finds p1 by its name, so the search ignores case.
        var (_, ids, found) = await List("keyword=" + key.ToUpper());
        Assert.Equal(new[] { p1.Id }, ids);
        Assert.Equal(3, found.GetProperty("list")[0].GetProperty("availableQty").GetInt32());
    }

    [Fact]
    public async Task ProductDetailGivesRelationsSeatWidthsAndTheStockOfTheViewersPool()
    {
        var freightType = await TestData.NewFreightType();
        // Products in the category this SysConfig key names are offered by seat width.
        var wheelchairs = await TestData.WheelchairCategoryId();
        var other = await TestData.NewCategory();
        var chair = await TestData.NewProduct(wheelchairs, freightType.Id);
        var (gift, supply, addition, bundle) = (await TestData.NewProduct(other.Id, freightType.Id), await TestData.NewProduct(other.Id, freightType.Id),
            await TestData.NewProduct(other.Id, freightType.Id), await TestData.NewProduct(other.Id, freightType.Id));
        // Relation types 100, 200 and 300 end up in ltGifts, ltSupplies and ltAdditions.
        await TestData.Relate(chair.Id, gift.Id, 100);
        await TestData.Relate(chair.Id, supply.Id, 200);
        await TestData.Relate(chair.Id, addition.Id, 300);
        var (narrow, wide) = (await TestData.NewSeatWidth(), await TestData.NewSeatWidth());
        await TestData.NewStocks(chair.Id, 2, seatWidthAttrId: narrow.Id);
        await TestData.NewStocks(chair.Id, 1, seatWidthAttrId: wide.Id);
        // Five addition items give that relation an availableQty of 5.
        await TestData.NewStocks(addition.Id, 5);
        // A set (組合) of two bundled parts a unit, with 5 parts in stock: 2 sets can go out.
        var set = await TestData.NewProduct(other.Id, freightType.Id, type: 200);
        // Each set needs 2 parts; with 5 parts, 5 / 2 rounds down to the 2 asserted for the set.
        await TestData.Relate(set.Id, bundle.Id, 150, bundleQty: 2);
        await TestData.NewStocks(bundle.Id, 5);

        var (client, _) = await _web.NewCustomer();
        var detail = Json(await client.GetStringAsync($"/api/ProductMain/GetOne?id={chair.Id}"));
        long[] Ids(string list) => detail.GetProperty(list).EnumerateArray().Select(r => r.GetProperty("productId").GetInt64()).ToArray();
        Assert.Equal(new[] { gift.Id }, Ids("ltGifts"));
        Assert.Equal(new[] { supply.Id }, Ids("ltSupplies"));
        Assert.Equal(new[] { addition.Id }, Ids("ltAdditions"));
        Assert.Equal(5, detail.GetProperty("ltAdditions")[0].GetProperty("availableQty").GetInt32());
        // Per-width counts: 2 for the narrow width and 1 for the wide one.
        var widths = detail.GetProperty("ltSeatWidthAttrs").EnumerateArray().ToDictionary(w => w.GetProperty("id").GetInt64(), w => w.GetProperty("availableQty").GetInt32());
        Assert.Equal(2, widths[narrow.Id]);
        Assert.Equal(1, widths[wide.Id]);
        Assert.Equal(1, detail.GetProperty("availableQty").GetInt32());
        Assert.Equal(JsonValueKind.Array, detail.GetProperty("pictures").ValueKind);

        detail = Json(await client.GetStringAsync($"/api/ProductMain/GetOne?id={set.Id}"));
        Assert.Equal(new[] { bundle.Id }, Ids("ltBundles"));
        Assert.Equal(2, detail.GetProperty("availableQty").GetInt32());
        // A product outside the wheelchair category has ltSeatWidthAttrs null, not an empty array.
        Assert.Equal(JsonValueKind.Null, detail.GetProperty("ltSeatWidthAttrs").ValueKind);
        // The detail of an off-shelf product answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"/api/ProductMain/GetOne?id={(await TestData.NewProduct(other.Id, freightType.Id, status: 0)).Id}")).StatusCode);
    }

    [Fact]
    public async Task StoreStaffCountTheirStoresDisplayStockWithTheWarehouse()
    {
        var (_, store, staff) = await TestData.NewShop();
        var product = await TestData.NewProduct((await TestData.NewCategory()).Id, (await TestData.NewFreightType()).Id);
        await TestData.NewStocks(product.Id, 1);
        // Two display items at 900 sit in the staff's store, next to one warehouse item at 100.
        await TestData.NewStocks(product.Id, 2, status: 900, storeId: store.Id);

        var (customer, _) = await _web.NewCustomer();
        var seen = Json(await customer.GetStringAsync($"/api/ProductMain/GetOne?id={product.Id}"));
        // A plain customer sees only the one warehouse item.
        Assert.Equal(1, seen.GetProperty("availableQty").GetInt32());
        var client = await OrderFlow.SignIn(_web, staff.Username);
        seen = Json(await client.GetStringAsync($"/api/ProductMain/GetOne?id={product.Id}"));
        // Staff see the warehouse item plus their store's 2, which makes 3, and storeStockQty
        // holds the store's share.
        Assert.Equal(3, seen.GetProperty("availableQty").GetInt32());
        Assert.Equal(2, seen.GetProperty("storeStockQty").GetInt32());
        var list = Json(await client.GetStringAsync($"/api/ProductMain/GetList?cate={product.CategoryId}"));
        // The product list gives staff the same 3.
        Assert.Equal(3, list.GetProperty("list")[0].GetProperty("availableQty").GetInt32());

        // A customer referred by the store is offered the warehouse's stock, on the ranked list too.
        await TestData.Add(new ZendeVio.Core.Entities.ProductRanking { MainId = product.Id, Sort = 1 });
        // A type 300 user tied to the store sees only the warehouse's 1 on the ranking list.
        var referred = await OrderFlow.SignIn(_web, (await TestData.NewUser(300, store.Id)).Username);
        var ranked = Json(await referred.GetStringAsync("/api/ProductRanking/GetList")).EnumerateArray().Single(p => p.GetProperty("id").GetInt64() == product.Id);
        Assert.Equal(1, ranked.GetProperty("availableQty").GetInt32());
    }
}
