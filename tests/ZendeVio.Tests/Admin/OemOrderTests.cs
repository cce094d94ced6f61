/*
 * Drives the back-office OEM order endpoints over HTTP and then checks what they saved by reading
 * the test database directly. Each test signs in through AdminFactory and builds its own OEM
 * catalogue with NewCatalogue. Order builds the one body that both Create and Update take. Read
 * then loads the saved order, its packing of type 200 and the catalogue's stock statuses with a
 * new context. The first test follows one order through create, update, ConfirmQC, RestoreQC and
 * delete. The second covers freight choice across lines, and refused zips or stock, where a
 * refused create must leave no order behind.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Xunit;
using ZendeVio.Core.Entities;
using static ZendeVio.Tests.Admin.OemData;

namespace ZendeVio.Tests.Admin;

/// <summary> OEM orders (OemOrder): create, update, delete, stock pickers, freight, ConfirmQC and RestoreQC. </summary>
public class OemOrderTests : IClassFixture<AdminFactory>
{
    /// <summary>
    /// IClassFixture gives both tests the same factory instance, so they share one back-office
    /// host. Each test therefore makes its own catalogue so that their stock units do not collide.
    /// </summary>
    private readonly AdminFactory _admin;
    public OemOrderTests(AdminFactory admin) => _admin = admin;

    /// <summary>
    /// Id 0 means Create and an order id means Update. Zip falls back to the catalogue's zip only
    /// when it is null, so an empty string is sent as given. The refusal test relies on that. The
    /// first detail pairs each of the first stocks ids with the property number at the same index,
    /// so stocks 2 sends StockIds[0..1] with PropertyNos[0..1]. Any moreDetails are appended after
    /// it as extra lines.
    /// </summary>
    public static object Order(OemCatalogue cat, int stocks, long id = 0, string zip = null, string receiver = "Ann", params object[] moreDetails) => new
    {
        Id = id, OemMarketId = cat.MarketId, ShippingDate = DateTime.Today.AddDays(1), Receiver = receiver, Mobile = "0911222333", Memo = "m",
        Delivery = new { ZipCode = zip ?? cat.Zip, County = "臺北市", City = "中正區", Address = "Oem Rd 1" },
        Details = new object[] { new { ProductId = cat.ProductId, SeatWidthAttrId = (long?)null, Stocks = cat.StockIds.Take(stocks).Select((s, i) => new { StockId = s, PropertyNo = cat.PropertyNos[i] }).ToArray() } }.Concat(moreDetails).ToArray(),
    };

    /// <summary> An OEM order of the first n stock units of the catalogue, made through OemOrder/Create. </summary>
    public static async Task<long> NewOrder(HttpClient c, OemCatalogue cat, int stocks) =>
        (await c.PostAsJsonAsync("/api/OemOrder/Create", Order(cat, stocks)).Ok()).GetProperty("id").GetInt64();

    /// <summary>
    /// Every call opens its own context, so it sees what the API has committed up to that point.
    /// The packing query does not filter on DeleteDatetime, so it still finds the row after a soft
    /// delete. SingleAsync fails the test if an order ever has more than one type-200 packing.
    /// </summary>
    private static async Task<(OemOrderMain main, PackingMain packing, short[] statuses)> Read(long orderId, OemCatalogue cat)
    {
        using var db = TestDb.Context();
        var main = await db.Set<OemOrderMain>().SingleAsync(o => o.Id == orderId);
        var packing = await db.Set<PackingMain>().SingleAsync(p => p.OrderMainId == orderId && p.EN_Type == 200);
        // Statuses are ordered by stock id, so an expected array such as {400, 400, 100} is read
        // position by position against the catalogue's units in id order.
        var statuses = await db.Set<OemStock>().Where(s => cat.StockIds.Contains(s.Id)).OrderBy(s => s.Id).Select(s => s.Status).ToArrayAsync();
        return (main, packing, statuses);
    }

    [Fact]
    public async Task OrderIsCreatedUpdatedShippedRestoredAndDeleted()
    {
        var c = await _admin.SignedIn();
        var cat = await NewCatalogue(c, stocks: 3);
        // Before any order, all three units are available. The market's product picker lists the
        // product first with an availableQty of 3.
        Assert.Equal(3, (await c.GetAsync($"/api/OemOrder/GetAvailableStockList?productId={cat.ProductId}").Ok()).GetArrayLength());
        var picker = await c.PostAsJsonAsync("/api/OemOrder/GetProductListWithStock", new { CurrentPage = 1, PageSize = 10, MarketId = cat.MarketId }).Ok();
        Assert.Equal((cat.ProductId, 3), (picker.GetProperty("list")[0].GetProperty("id").GetInt64(), picker.GetProperty("list")[0].GetProperty("availableQty").GetInt32()));

        // Taking two units gives freight 150 with the catalogue's area and type, and a packing at
        // status 100. The first two units move to status 400 and the third stays at 100, leaving
        // exactly one unit in the available list.
        var id = await NewOrder(c, cat, 2);
        var (main, packing, statuses) = await Read(id, cat);
        Assert.Equal((150m, cat.AreaId, cat.TypeId), (main.Freightage, main.FreightAreaId, main.FreightTypeId));
        Assert.Equal(100, packing.EN_Status);
        Assert.Equal(new short[] { 400, 400, 100 }, statuses);
        Assert.Single((await c.GetAsync($"/api/OemOrder/GetAvailableStockList?productId={cat.ProductId}").Ok()).EnumerateArray());

        // Sending one unit makes Update reconcile against the list. The second unit goes back to
        // 100 and the one live detail's Qty drops to 1, so Update does more than add units.
        await c.Patch("/api/OemOrder/Update", Order(cat, 1, id, receiver: "Bob")).Ok();
        (main, _, statuses) = await Read(id, cat);
        Assert.Equal("Bob", main.Receiver);
        Assert.Equal(new short[] { 400, 100, 100 }, statuses);
        using (var db = TestDb.Context())
            Assert.Equal(1, (await db.Set<OemOrderDetail>().SingleAsync(d => d.OrderId == id && d.DeleteDatetime == null)).Qty);
        // The released unit is available again and can be put back.
        Assert.Equal(2, (await c.GetAsync($"/api/OemOrder/GetAvailableStockList?productId={cat.ProductId}").Ok()).GetArrayLength());
        // A line sent with no stock list is kept, and its units are released as for an empty list.
        var noStocks = JsonSerializer.SerializeToNode(Order(cat, 1, id, receiver: "Bob"))!;
        // Serializing the body to a JsonNode lets the test send Stocks as JSON null while keeping
        // the rest of the same body.
        noStocks["Details"]![0]!["Stocks"] = null;
        await c.Patch("/api/OemOrder/Update", noStocks).Ok();
        Assert.Equal(new short[] { 100, 100, 100 }, (await Read(id, cat)).statuses);
        // Sending two units again reserves both, so units this order released can be taken back by
        // the same order.
        await c.Patch("/api/OemOrder/Update", Order(cat, 2, id, receiver: "Bob")).Ok();
        Assert.Equal(new short[] { 400, 400, 100 }, (await Read(id, cat)).statuses);

        // After ConfirmQC the packing is at status 400. Both Update and Delete are then answered
        // with 400 Bad Request until QC is restored.
        await c.Patch($"/api/OemOrder/ConfirmQC?id={id}", new { }).Ok();
        Assert.Equal(400, (await Read(id, cat)).packing.EN_Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await c.Patch("/api/OemOrder/Update", Order(cat, 2, id))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await c.DeleteAsync($"/api/OemOrder/Delete?id={id}")).StatusCode);
        // RestoreQC succeeds once, and a second call is refused, so it only works from the
        // confirmed state.
        await c.Patch($"/api/OemOrder/RestoreQC?id={id}", new { }).Ok();
        Assert.Equal(HttpStatusCode.BadRequest, (await c.Patch($"/api/OemOrder/RestoreQC?id={id}", new { })).StatusCode);

        // Delete keeps the rows and sets DeleteDatetime on both order and packing. It returns
        // every unit to 100, and a ConfirmQC on the deleted order is refused.
        await c.DeleteAsync($"/api/OemOrder/Delete?id={id}").Ok();
        (main, packing, statuses) = await Read(id, cat);
        Assert.NotNull(main.DeleteDatetime);
        Assert.NotNull(packing.DeleteDatetime);
        Assert.Equal(new short[] { 100, 100, 100 }, statuses);
        Assert.Equal(HttpStatusCode.BadRequest, (await c.Patch($"/api/OemOrder/ConfirmQC?id={id}", new { })).StatusCode);
    }

    [Fact]
    public async Task FreightTakesTheDearestTypeOfTheZipAndBadZipsOrStockAreRefused()
    {
        var c = await _admin.SignedIn();
        var cat = await NewCatalogue(c, stocks: 1);
        // A second freight type priced 400 in the same area, for a second product: the order pays the dearest line.
        await c.PostAsJsonAsync("/api/OemFreightType/Create", new { Name = TestData.Unique("OemFT"), MarketId = cat.MarketId, Status = 1 }).Ok();
        // Single with t != cat.TypeId picks the one new type. It would fail the test if the market
        // held any further type.
        var type2 = (await c.GetAsync($"/api/OemFreightType/GetList?marketId={cat.MarketId}").Ok()).EnumerateArray().Select(t => t.GetProperty("id").GetInt64()).Single(t => t != cat.TypeId);
        // A row with Id 0 in the OemFreight update list adds a price of 400 for the new type in
        // the catalogue's area.
        await c.Patch("/api/OemFreight/Update", new[] { new { Id = 0, TypeId = type2, AreaId = cat.AreaId, Freightage = 400m } }).Ok();
        var p2 = (await c.PostAsJsonAsync("/api/OemProductMain/Create", new { MarketId = cat.MarketId, CategoryId = cat.CategoryId, Name = "P2", ProductCode = TestData.Unique("OP"), ModelNo = "M2", FreightTypeId = type2, Pictures = new string[0], Status = 1 }).Ok()).GetProperty("id").GetInt64();

        // Freight depends only on market, zip and products, so every line here sends an empty
        // stock list.
        object Calc(string zip) => new
        {
            MainObj = new { OemMarketId = cat.MarketId, Delivery = new { ZipCode = zip } },
            ltDetails = new[] { new { ProductId = cat.ProductId, Stocks = new object[0] }, new { ProductId = p2, Stocks = new object[0] } },
        };
        // Each line is priced by its product's freight type in the zip's area, giving 150 and 400.
        // The main freightage is the larger one, 400, not the sum of 550.
        var r = await c.PostAsJsonAsync("/api/OemOrder/CalculateFreightage", Calc(cat.Zip)).Ok();
        Assert.Equal(new[] { 150m, 400m }, r.GetProperty("ltDetails").EnumerateArray().Select(d => d.GetProperty("freightage").GetDecimal()));
        Assert.Equal(400m, r.GetProperty("mainObj").GetProperty("freightage").GetDecimal());
        // A zip with no freight price is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/OemOrder/CalculateFreightage", Calc("00000"))).StatusCode);

        // A saved order takes the freight type of its dearest line; an order whose freight is 0 is made too.
        var p2No = TestData.Unique("OPN");
        // A unit of the second product is created at status 100. Its id is then looked up by its
        // unique property number.
        await c.PostAsJsonAsync("/api/OemStock/Create", new { ProductId = p2, PropertyNo = p2No, AblNo = TestData.Unique("AB"), Status = 100, SeatWidthAttrId = -1 }).Ok();
        long p2Stock;
        using (var ctx = TestDb.Context()) p2Stock = ctx.Set<OemStock>().Single(s => s.PropertyNo == p2No).Id;
        var both = (await c.PostAsJsonAsync("/api/OemOrder/Create", Order(cat, 1, moreDetails: new { ProductId = p2, Stocks = new[] { new { StockId = p2Stock, PropertyNo = p2No } } })).Ok()).GetProperty("id").GetInt64();
        var (main, _, _) = await Read(both, cat);
        // The order takes both the freightage and the freight type of its dearest line.
        Assert.Equal((400m, type2), (main.Freightage, main.FreightTypeId));
        // Deleting this order releases the catalogue's only unit, which NewOrder below takes
        // again.
        await c.DeleteAsync($"/api/OemOrder/Delete?id={both}").Ok();
        // A catalogue whose area price is 0 still accepts an order, saved with Freightage 0.
        var free = await NewCatalogue(c, stocks: 1, freightage: 0);
        Assert.Equal(0m, (await Read(await NewOrder(c, free, 1), free)).main.Freightage);

        // An empty zip passes through Order unchanged and is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/OemOrder/Create", Order(cat, 1, zip: ""))).StatusCode);
        // A unit that is no longer available is refused, and nothing of the order stays.
        var receiver = TestData.Unique("R");
        // This order reserves the catalogue's single unit, so the next Create asks for a unit that
        // is no longer available.
        await NewOrder(c, cat, 1);
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/OemOrder/Create", Order(cat, 1, receiver: receiver))).StatusCode);
        // A new context finds no order with the unique receiver, so the refused create left no
        // main row.
        using var db = TestDb.Context();
        Assert.False(await db.Set<OemOrderMain>().AnyAsync(o => o.Receiver == receiver));
    }
}
