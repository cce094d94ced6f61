/*
 * Tests the OEM catalogue endpoints on markets built by NewCatalogue. A signed-in admin runs most
 * steps, and the last test uses a member bound to one market. Each test reads back, through list
 * and get endpoints, what it just wrote; a few checks query the database directly for logs that no
 * endpoint returns. The second test covers the refusal of repeated keys and how freight changes
 * affect order pricing. The third shows that a market-bound member's MarketId is replaced by its
 * own market on both reads and creates.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Xunit;
using ZendeVio.Core.Entities;
using static ZendeVio.Tests.Admin.OemData;

namespace ZendeVio.Tests.Admin;

/// <summary> OEM products, categories, freight, stock with its event log, repairs with total cost, cleaning charges. </summary>
public class OemCatalogueTests : IClassFixture<AdminFactory>
{
    private readonly AdminFactory _admin;
    public OemCatalogueTests(AdminFactory admin) => _admin = admin;

    [Fact]
    public async Task CatalogueFreightStockRepairsAndChargesWorkThroughTheApi()
    {
        var c = await _admin.SignedIn();
        var cat = await NewCatalogue(c);

        // The market is new, so its only product heads the list.
        var products = await c.GetAsync($"/api/OemProductMain/GetList?currentPage=1&pageSize=10&marketId={cat.MarketId}").Ok();
        Assert.Equal(cat.ProductId, products.GetProperty("list")[0].GetProperty("id").GetInt64());
        var product = await c.GetAsync($"/api/OemProductMain/Get?id={cat.ProductId}").Ok();
        Assert.Equal("a.jpg", product.GetProperty("pictures")[0].GetString());
        var freights = await c.GetAsync($"/api/OemFreight/GetList?typeId={cat.TypeId}").Ok();
        // 150 is the freight price that the catalogue sets up for its type.
        Assert.Equal(150m, freights[0].GetProperty("freightage").GetDecimal());
        var statuses = await c.GetAsync($"/api/OemProductMain/GetStockStatusList?productId={cat.ProductId}").Ok();
        // Both units start in status 100.
        Assert.Equal(2, statuses.EnumerateArray().Single(s => s.GetProperty("status").GetInt32() == 100).GetProperty("cnt").GetInt32());
        await c.Patch("/api/OemProductMain/Update", new { Id = cat.ProductId, MarketId = cat.MarketId, CategoryId = cat.CategoryId, Name = "Renamed", ProductCode = "RC", ModelNo = "RM", FreightTypeId = cat.TypeId, Pictures = new[] { "b.jpg" }, Status = 1 }).Ok();
        Assert.Equal("Renamed", (await c.GetAsync($"/api/OemProductMain/Get?id={cat.ProductId}").Ok()).GetProperty("name").GetString());
        var units = await c.PostAsJsonAsync("/api/OemProductMain/GetStockList", new { ProductId = cat.ProductId, CurrentPage = 1, PageSize = 10 }).Ok();
        // Stock units come back sorted by property number.
        Assert.Equal(cat.PropertyNos.OrderBy(p => p), units.GetProperty("list").EnumerateArray().Select(u => u.GetProperty("propertyNo").GetString()));
        // The stock list rows are posted back as they are. Each label must carry non-empty base64
        // QR and bar code images and the updated product code RC.
        var labels = await c.PostAsJsonAsync("/api/OemProductMain/GetStockPrintList", units.GetProperty("list")).Ok();
        Assert.All(labels.EnumerateArray(), l => Assert.True(l.GetProperty("qrCode").GetBytesFromBase64().Length > 0 && l.GetProperty("barCode").GetBytesFromBase64().Length > 0 && l.GetProperty("productCode").GetString() == "RC"));
        var stockList = await c.PostAsJsonAsync("/api/OemStock/GetList", new { CurrentPage = 1, PageSize = 10, MarketId = cat.MarketId }).Ok();
        // OemStock/GetList rows carry the product id as their id.
        Assert.Equal(cat.ProductId, stockList.GetProperty("list")[0].GetProperty("id").GetInt64());

        // Scrapping a unit logs its status and a 轉報廢 event.
        await c.Patch("/api/OemStock/Update", new { Id = cat.StockIds[0], ProductId = cat.ProductId, PropertyNo = cat.PropertyNos[0], AblNo = "X", Status = 9999, Memo = "broken" }).Ok();
        using (var db = TestDb.Context())
        {
            // Scrapping with status 9999 leaves two stock log rows for the unit and exactly one
            // event, of type 900, with the memo.
            Assert.Equal(2, await db.Set<OemStockLog>().CountAsync(l => l.StockId == cat.StockIds[0]));
            var ev = await db.Set<OemStockEventLog>().SingleAsync(e => e.StockId == cat.StockIds[0]);
            Assert.Equal((900, "broken"), (ev.EN_Type, ev.Memo));
        }

        foreach (var cost in new[] { 300, 200 })
            await c.PostAsJsonAsync("/api/OemStockRepairing/Create", new { StockId = cat.StockIds[1], RepaireDate = DateTime.Today, Items = "wheel", Staff = "Bob", enStatus = 100, Cost = cost }).Ok();
        var repairs = await c.GetAsync($"/api/OemStockRepairing/GetList?currentPage=1&pageSize=10&stockId={cat.StockIds[1]}").Ok();
        Assert.Equal(2, repairs.GetProperty("list").GetArrayLength());
        Assert.Equal("500", (await c.GetAsync($"/api/OemStockRepairing/GetTotalCost?stockId={cat.StockIds[1]}").Ok()).ToString());
        await c.DeleteAsync($"/api/OemStockRepairing/Delete?id={repairs.GetProperty("list")[0].GetProperty("id").GetInt64()}").Ok();
        // 500 minus the deleted row gives 300, so the first row was the 200 repair: the list shows
        // the later repair first.
        Assert.Equal("300", (await c.GetAsync($"/api/OemStockRepairing/GetTotalCost?stockId={cat.StockIds[1]}").Ok()).ToString());

        var modelNo = TestData.Unique("CH");
        await c.PostAsJsonAsync("/api/OemCharge/Create", new { MarketId = cat.MarketId, ModelNo = modelNo, Name = "Clean", Charge = 800, enType = 100 }).Ok();
        // Filtered by market and the unique model number, the list holds only this charge.
        var charges = await c.GetAsync($"/api/OemCharge/GetList?currentPage=1&pageSize=10&marketId={cat.MarketId}&modelNo={modelNo}").Ok();
        Assert.Equal(800, charges.GetProperty("list")[0].GetProperty("charge").GetInt32());
    }

    [Fact]
    public async Task FreightRepeatsAndDeletedRows()
    {
        var c = await _admin.SignedIn();
        var cat = await NewCatalogue(c, stocks: 1);
        // A second unit with an existing property number is refused with 400.
        var r = await c.PostAsJsonAsync("/api/OemStock/Create", new { ProductId = cat.ProductId, PropertyNo = cat.PropertyNos[0], Status = 100 });
        Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
        var modelNo = TestData.Unique("CH");
        await c.PostAsJsonAsync("/api/OemCharge/Create", new { MarketId = cat.MarketId, ModelNo = modelNo, Name = "Clean", Charge = 1, enType = 100 }).Ok();
        // A second charge for the same market and model number is refused as well.
        r = await c.PostAsJsonAsync("/api/OemCharge/Create", new { MarketId = cat.MarketId, ModelNo = modelNo, Name = "Again", Charge = 2, enType = 100 });
        Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);

        // The freight grid is priced per type and area: an update changes the row, a withdrawn (status 0) area prices nothing.
        var freightId = (await c.GetAsync($"/api/OemFreight/GetList?typeId={cat.TypeId}").Ok())[0].GetProperty("id").GetInt64();
        // Update takes an array of freight rows; here the catalogue's single row moves to 220.
        await c.Patch("/api/OemFreight/Update", new[] { new { Id = freightId, TypeId = cat.TypeId, AreaId = cat.AreaId, Freightage = 220m } }).Ok();
        var type = (await c.GetAsync($"/api/OemFreightType/GetList?marketId={cat.MarketId}").Ok()).EnumerateArray().Single();
        Assert.Equal(220m, type.GetProperty("freights").EnumerateArray().Single().GetProperty("freightage").GetDecimal());
        // A minimal order: the market, a delivery zip inside the catalogue's area, and one line of
        // the product with no units picked.
        object Calc() => new { MainObj = new { OemMarketId = cat.MarketId, Delivery = new { ZipCode = cat.Zip } }, ltDetails = new[] { new { ProductId = cat.ProductId, Stocks = new object[0] } } };
        Assert.Equal(220m, (await c.PostAsJsonAsync("/api/OemOrder/CalculateFreightage", Calc()).Ok()).GetProperty("mainObj").GetProperty("freightage").GetDecimal());
        await c.Patch("/api/OemFreightArea/Update", new { Id = cat.AreaId, Name = "Area", ModelNo = "FA", MarketId = cat.MarketId, Status = 0, ZipCodes = new[] { new { Zip = cat.Zip, Name = "Zip" } } }).Ok();
        Assert.Equal(0, (await c.GetAsync($"/api/OemFreightArea/Get?id={cat.AreaId}").Ok()).GetProperty("status").GetInt32());
        // With the area's status at 0, the same order prices to 0.
        Assert.Equal(0m, (await c.PostAsJsonAsync("/api/OemOrder/CalculateFreightage", Calc()).Ok()).GetProperty("mainObj").GetProperty("freightage").GetDecimal());

        await c.DeleteAsync($"/api/OemProductMain/Delete?id={cat.ProductId}").Ok();
        // After deletion Get answers 400 instead of returning the row, and the category behaves
        // the same way.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.GetAsync($"/api/OemProductMain/Get?id={cat.ProductId}")).StatusCode);
        await c.DeleteAsync($"/api/OemProductCategory/Delete?id={cat.CategoryId}").Ok();
        Assert.Equal(HttpStatusCode.BadRequest, (await c.GetAsync($"/api/OemProductCategory/Get?id={cat.CategoryId}")).StatusCode);
    }

    [Fact]
    public async Task MarketBoundMemberListsAndCreatesFreightOnlyInItsOwnMarket()
    {
        var c = await _admin.SignedIn();
        var (a, b) = (await NewCatalogue(c, stocks: 0), await NewCatalogue(c, stocks: 0));
        // The member is bound to market A and given right 6100 before it signs in.
        var (memberId, username) = await c.NewMember(a.MarketId);
        await c.Send(HttpMethod.Post, "/api/MemberAuth/Update", new { memberId, authId = 6100, isChecked = true }); // 代工_運費管理
        var member = await _admin.SignedIn(username, "Pass1234");
        static IEnumerable<string> Names(JsonElement list) => list.EnumerateArray().Select(x => x.GetProperty("name").GetString());

        // Asking for market B's types/areas gives the member its own market A's.
        Assert.Equal(new[] { a.TypeId }, (await member.GetAsync($"/api/OemFreightType/GetList?marketId={b.MarketId}").Ok()).EnumerateArray().Select(x => x.GetProperty("id").GetInt64()));
        Assert.Equal(new[] { a.AreaId }, (await member.GetAsync($"/api/OemFreightArea/GetList?marketId={b.MarketId}").Ok()).EnumerateArray().Select(x => x.GetProperty("id").GetInt64()));

        // Creating with MarketId = B puts the type/area in A.
        var (type, area) = (TestData.Unique("OemFT"), TestData.Unique("OemArea"));
        await member.PostAsJsonAsync("/api/OemFreightType/Create", new { Name = type, MarketId = b.MarketId, Status = 1 }).Ok();
        await member.PostAsJsonAsync("/api/OemFreightArea/Create", new { Name = area, ModelNo = "FA", MarketId = b.MarketId, Status = 0, ZipCodes = new[] { new { Zip = TestData.NewZip(), Name = "Zip" } } }).Ok();
        // The admin's view confirms the move: the new names are listed under A and absent under B.
        Assert.Contains(type, Names(await c.GetAsync($"/api/OemFreightType/GetList?marketId={a.MarketId}").Ok()));
        Assert.DoesNotContain(type, Names(await c.GetAsync($"/api/OemFreightType/GetList?marketId={b.MarketId}").Ok()));
        Assert.Contains(area, Names(await c.GetAsync($"/api/OemFreightArea/GetList?marketId={a.MarketId}").Ok()));
        Assert.DoesNotContain(area, Names(await c.GetAsync($"/api/OemFreightArea/GetList?marketId={b.MarketId}").Ok()));
    }
}
