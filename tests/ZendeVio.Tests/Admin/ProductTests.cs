/*
 * Exercises the back-office product APIs end to end with a signed-in client and the Catalogue
 * helpers. The tests cover products with their stock and pictures, a two-level category tree,
 * seat-width attributes counted against stock, gift and bundle relations that drive the main
 * product's consumable fee, and the ranking list. Each test builds its own uniquely named data, so
 * its checks filter or scope lists to the records it created instead of assuming an empty
 * database.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using static ZendeVio.Tests.Admin.Catalogue;

namespace ZendeVio.Tests.Admin;

/// <summary> Products, categories, attributes, relations and ranking. </summary>
public class ProductTests : IClassFixture<AdminFactory>
{
    private readonly AdminFactory _admin;
    public ProductTests(AdminFactory admin) => _admin = admin;

    /// <summary>
    /// Reads the given id property from each element of a JSON array in array order, so assertions
    /// compare ordering as well as membership.
    /// </summary>
    private static long[] Ids(JsonElement list, string key = "id") => list.EnumerateArray().Select(e => e.GetProperty(key).GetInt64()).ToArray();

    [Fact]
    public async Task ProductIsCreatedListedReadUpdatedAndDeleted()
    {
        var admin = await _admin.SignedIn();
        var type = await NewFreightType(admin);
        var parent = await NewCategory(admin);
        var cat = await NewCategory(admin, parent);
        var p = await NewProduct(admin, cat, type, monthly: 1200);
        await NewStocks(admin, p.Id, 2);

        // Listing by the parent category finds the product placed in its child category.
        var page = await Get(admin, $"/api/ProductMain/GetList?currentPage=1&pageSize=10&parentId={parent}");
        Assert.Equal(new[] { p.Id }, Ids(page.GetProperty("list")));
        Assert.Equal(1, page.GetProperty("pager").GetProperty("totalRecord").GetInt32());
        var withStock = await Get(admin, $"/api/ProductMain/GetListWithStock?currentPage=1&pageSize=10&categoryId={cat}");
        Assert.Equal(2, withStock.GetProperty("list")[0].GetProperty("availableQty").GetInt32());

        var item = await Get(admin, $"/api/ProductMain/Get?id={p.Id}");
        Assert.Equal(p.Name, item.GetProperty("name").GetString());
        Assert.Equal(1200, item.GetProperty("monthlyCharge").GetInt32());
        Assert.Equal("a.jpg", item.GetProperty("pictures")[0].GetString());
        Assert.False(string.IsNullOrEmpty(item.GetProperty("creatorName").GetString()));

        // The update replaces the picture list and sends the name with leading spaces, which the
        // read-back shows trimmed.
        await Patch(admin, "/api/ProductMain/Update", new
        {
            id = p.Id, enProductType = 100, categoryId = cat, name = "  Renamed " + p.Name, productCode = p.ProductCode, modelNo = "M", freightTypeId = type,
            monthlyCharge = 1500, weeklyCharge = 400, pictures = new[] { "b.jpg", "c.jpg" }, content = "c", status = 1,
        });
        item = await Get(admin, $"/api/ProductMain/Get?id={p.Id}");
        Assert.Equal("Renamed " + p.Name, item.GetProperty("name").GetString());
        Assert.Equal(1500, item.GetProperty("monthlyCharge").GetInt32());
        Assert.Equal(2, item.GetProperty("pictures").GetArrayLength());

        await Delete(admin, $"/api/ProductMain/Delete?id={p.Id}");
        // Once deleted, the product cannot be read or deleted again, and it drops out of its
        // parent's listing.
        Assert.Equal(404, await Error(await admin.GetAsync($"/api/ProductMain/Get?id={p.Id}")));
        Assert.Equal(404, await Error(await admin.DeleteAsync($"/api/ProductMain/Delete?id={p.Id}")));
        Assert.Equal(0, (await Get(admin, $"/api/ProductMain/GetList?currentPage=1&pageSize=10&parentId={parent}")).GetProperty("list").GetArrayLength());
    }

    [Fact]
    public async Task CategoriesNestOneLevelFilterMoveAndDelete()
    {
        var admin = await _admin.SignedIn();
        var parent = await NewCategory(admin);
        var second = await NewCategory(admin, parent);
        // Status 0 creates a child that the status=1 filter later leaves out.
        var off = await NewCategory(admin, parent, status: 0);
        var other = await NewCategory(admin);
        var offName = (await Get(admin, $"/api/ProductCategory/Get?id={off}")).GetProperty("name").GetString();
        // Renaming second so that it contains off's name lets one keyword match both children.
        await Patch(admin, "/api/ProductCategory/Update", new { id = second, parentId = parent, sort = 5, name = "Second" + offName, status = 1 });
        var first = await NewCategory(admin, parent);

        // Filtering by parent returns that parent as the single root, with its children under
        // ltChild.
        var tree = (await Get(admin, $"/api/ProductCategory/GetList?parentId={parent}")).EnumerateArray().Single();
        Assert.Equal(parent, tree.GetProperty("id").GetInt64());
        // second was created before off and first yet is expected last, so the child order follows
        // its sort of 5 ahead of creation order.
        Assert.Equal(new[] { off, first, second }, Ids(tree.GetProperty("ltChild")));
        Assert.Equal(new[] { first, second }, Ids((await Get(admin, $"/api/ProductCategory/GetList?parentId={parent}&status=1"))[0].GetProperty("ltChild")));
        // A keyword that only hits children lists them flat.
        Assert.Equal(new[] { off, second }, Ids(await Get(admin, "/api/ProductCategory/GetList?keyword=" + offName.ToUpper())));

        // Moving second under another parent is confirmed through its parentId; deleting first
        // then leaves off as the only child.
        await Patch(admin, "/api/ProductCategory/Update", new { id = second, parentId = other, sort = 5, name = "Moved", status = 1 });
        Assert.Equal(other, (await Get(admin, $"/api/ProductCategory/Get?id={second}")).GetProperty("parentId").GetInt64());
        await Delete(admin, $"/api/ProductCategory/Delete?id={first}");
        Assert.Equal(new[] { off }, Ids((await Get(admin, $"/api/ProductCategory/GetList?parentId={parent}"))[0].GetProperty("ltChild")));
        Assert.Equal(404, await Error(await admin.GetAsync($"/api/ProductCategory/Get?id={first}")));
        // Updating the deleted category also gives 404.
        Assert.Equal(404, await Error(await admin.PatchAsJsonAsync("/api/ProductCategory/Update", new { id = first, name = "x" })));
    }

    [Fact]
    public async Task SeatWidthAttributesAreKeptAndCountTheWheelchairsStock()
    {
        var admin = await _admin.SignedIn();
        var name = TestData.Unique("W");
        await Post(admin, "/api/ProductAttributes/Create", new { enType = 100, sort = 1, name, enStatus = 1 });
        // The unique name makes the keyword search return exactly this attribute, so Single can
        // pick out its id.
        var id = (await Get(admin, "/api/ProductAttributes/GetList?type=100&keyword=" + name)).EnumerateArray().Single().GetProperty("id").GetInt64();
        await Patch(admin, "/api/ProductAttributes/Update", new { id, enType = 100, sort = 2, name = name + "cm", enStatus = 1 });
        Assert.Equal(name + "cm", (await Get(admin, $"/api/ProductAttributes/Get?id={id}")).GetProperty("name").GetString());

        var chair = await NewProduct(admin, await TestData.WheelchairCategoryId(), await NewFreightType(admin));
        // Both stock items carry this attribute, so its entry in the wheelchair product's
        // ltSeatWidthAttrs is expected to count 2.
        await NewStocks(admin, chair.Id, 2, seatWidthAttrId: id);
        var widths = (await Get(admin, $"/api/ProductMain/Get?id={chair.Id}")).GetProperty("ltSeatWidthAttrs").EnumerateArray();
        Assert.Equal(2, widths.Single(w => w.GetProperty("id").GetInt64() == id).GetProperty("stockQty").GetInt32());

        await Delete(admin, $"/api/ProductAttributes/Delete?id={id}");
        // After deletion the keyword finds nothing, and a second delete gives 404.
        Assert.Equal(0, (await Get(admin, "/api/ProductAttributes/GetList?keyword=" + name)).GetArrayLength());
        Assert.Equal(404, await Error(await admin.DeleteAsync($"/api/ProductAttributes/Delete?id={id}")));
    }

    [Fact]
    public async Task RelationsAreAddedOnceCountedRemovedAndKeepTheGiftFeeInStep()
    {
        var admin = await _admin.SignedIn();
        var (cat, type) = (await NewCategory(admin), await NewFreightType(admin));
        var main = await NewProduct(admin, cat, type);
        var (gift1, gift2, part) = (await NewProduct(admin, cat, type, monthly: 15), await NewProduct(admin, cat, type, monthly: 8), await NewProduct(admin, cat, type));
        // Gifts' sale prices are 150 and 80; the main product charges a consumable fee.
        await Patch(admin, "/api/ProductMain/Update", new
        {
            id = main.Id, enProductType = 100, categoryId = cat, name = main.Name, productCode = main.ProductCode, freightTypeId = type,
            monthlyCharge = main.MonthlyCharge, consumableFee = 1, status = 1,
        });
        // Reads the consumable fee back from the server, so each check sees the value as it stands
        // after the preceding relation change.
        async Task<int> Fee() => (await Get(admin, $"/api/ProductMain/Get?id={main.Id}")).GetProperty("consumableFee").GetInt32();

        await Post(admin, "/api/ProductRelation/AddProduct", new { productId = main.Id, enRelationType = 100, list = new[] { gift1.Id, gift2.Id } });
        // Adding gift1 again does not duplicate it: the fee is 230, which is the sale prices 150
        // plus 80 counted once each.
        await Post(admin, "/api/ProductRelation/AddProduct", new { productId = main.Id, enRelationType = 100, list = new[] { gift1.Id } });
        Assert.Equal(230, await Fee());
        // With gift1's bundle quantity at 2, the fee becomes 2 × 150 + 80 = 380.
        await Patch(admin, "/api/ProductRelation/UpdateQty", new { productId = main.Id, enRelationType = 100, list = new[] { new { id = gift1.Id, bundleQty = 2 } } });
        Assert.Equal(380, await Fee());
        var gifts = await Get(admin, $"/api/ProductRelation/GetList?productId={main.Id}&type=100");
        Assert.Equal(new[] { gift1.Id, gift2.Id }, Ids(gifts));
        Assert.Equal(2, gifts[0].GetProperty("bundleQty").GetInt32());

        // Type 150 relations are kept apart from the type 100 gifts; GetRelations returns them
        // under ltBundles and the gifts under ltGifts.
        await Post(admin, "/api/ProductRelation/AddProduct", new { productId = main.Id, enRelationType = 150, list = new[] { part.Id } });
        var relations = await Get(admin, $"/api/ProductMain/GetRelations?id={main.Id}&ownerStoreId=-1");
        Assert.Equal(new[] { gift1.Id, gift2.Id }, Ids(relations.GetProperty("ltGifts"), "productId"));
        Assert.Equal(new[] { part.Id }, Ids(relations.GetProperty("ltBundles"), "productId"));

        // Deleting gift2's relation by its relation id drops its 80, leaving 2 × 150 = 300.
        await Delete(admin, $"/api/ProductRelation/Delete?id={gifts[1].GetProperty("relationId").GetInt64()}");
        Assert.Equal(300, await Fee());
        // RemoveProduct takes a JSON body on a DELETE request, which HttpClient.DeleteAsync cannot
        // send, so the message is built by hand.
        var remove = new HttpRequestMessage(HttpMethod.Delete, "/api/ProductRelation/RemoveProduct")
        { Content = JsonContent.Create(new { productId = main.Id, enRelationType = 150, list = new[] { part.Id } }) };
        await Ok(await admin.SendAsync(remove));
        Assert.Equal(0, (await Get(admin, $"/api/ProductRelation/GetList?productId={main.Id}&type=150")).GetArrayLength());
        // An empty product list is rejected with 470, as in the price tests.
        Assert.Equal(470, await Error(await admin.PostAsJsonAsync("/api/ProductRelation/AddProduct", new { productId = main.Id, enRelationType = 100, list = new long[0] })));
    }

    [Fact]
    public async Task RankingTakesAProductOnceInItsOwnOrder()
    {
        var admin = await _admin.SignedIn();
        var (cat, type) = (await NewCategory(admin), await NewFreightType(admin));
        var (a, b) = (await NewProduct(admin, cat, type), await NewProduct(admin, cat, type));
        // Lower sort values list first: a at -1000002 comes before b at -1000001.
        await Post(admin, "/api/ProductRanking/Create", new { mainId = a.Id, sort = -1000002 });
        await Post(admin, "/api/ProductRanking/Create", new { mainId = b.Id, sort = -1000001 });
        // A second ranking entry for the same product is refused with 702.
        Assert.Equal(702, await Error(await admin.PostAsJsonAsync("/api/ProductRanking/Create", new { mainId = a.Id, sort = 1 })));
        // Keeps only these two products, since the ranking list also holds other tests' data.
        long[] Top(JsonElement list) => Ids(list).Where(id => id == a.Id || id == b.Id).ToArray();
        Assert.Equal(new[] { a.Id, b.Id }, Top(await Get(admin, "/api/ProductRanking/GetList")));

        // Raising a's sort to -1000000 moves it after b.
        await Patch(admin, "/api/ProductRanking/Update", new { mainId = a.Id, sort = -1000000 });
        Assert.Equal(new[] { b.Id, a.Id }, Top(await Get(admin, "/api/ProductRanking/GetList")));
        // Delete takes the product id rather than a ranking row id, and a repeated delete gives
        // 404.
        await Delete(admin, $"/api/ProductRanking/Delete?id={b.Id}");
        Assert.Equal(new[] { a.Id }, Top(await Get(admin, "/api/ProductRanking/GetList")));
        Assert.Equal(404, await Error(await admin.DeleteAsync($"/api/ProductRanking/Delete?id={b.Id}")));
    }
}
