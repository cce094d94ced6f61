/*
 * Tests the /api/Oem endpoints: look-ups, order and packing views, take-back slips and their
 * freight, and refusals by rule and by permission. Recycle builds a slip body that lists the first
 * count units of one detail and ticks those whose index is in ckd. DetailId reads the order's
 * single live detail. Both are shared with the pending-stock tests. A slip moves from created,
 * through update, to received, and must be returned to its earlier state before DeleteRecycle
 * accepts it.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Xunit;
using ZendeVio.Core.Entities;
using static ZendeVio.Tests.Admin.OemData;

namespace ZendeVio.Tests.Admin;

/// <summary> /api/Oem look-ups, order and packing views, and take-back: create, get, update, delete, freight. </summary>
public class OemRecycleTests : IClassFixture<AdminFactory>
{
    private readonly AdminFactory _admin;
    public OemRecycleTests(AdminFactory admin) => _admin = admin;

    /// <summary> A take-back of the order's units whose index is in ckd (the others are listed unticked). </summary>
    public static object Recycle(long orderId, long detailId, OemCatalogue cat, int count, params int[] ckd) => new
    {
        Id = orderId, ApplyDate = DateTime.Today, OrderDetailId = detailId, Memo = "back",
        Details = new[] { new { Id = detailId, OrderDetailId = detailId, ProductId = cat.ProductId, Stocks = Enumerable.Range(0, count).Select(i => new { StockId = cat.StockIds[i], PropertyNo = cat.PropertyNos[i], ckd = ckd.Contains(i) }).ToArray() } },
    };

    public static async Task<long> DetailId(long orderId)
    {
        using var db = TestDb.Context();
        // Only the detail without DeleteDatetime counts; SingleAsync throws unless exactly one is
        // live, which holds for the one-line orders NewOrder makes.
        return (await db.Set<OemOrderDetail>().SingleAsync(d => d.OrderId == orderId && d.DeleteDatetime == null)).Id;
    }

    [Fact]
    public async Task LookUpsOrderViewsAndTakeBackWorkThroughTheApi()
    {
        var c = await _admin.SignedIn();
        var cat = await NewCatalogue(c);
        // The look-ups must include the new market and its freight type among those of other
        // tests.
        var lookups = await c.GetAsync("/api/Oem/GetMarketAndCategoryAndFreightType").Ok();
        Assert.Contains(lookups.GetProperty("markets").EnumerateArray(), m => m.GetProperty("id").GetInt64() == cat.MarketId);
        Assert.Contains(lookups.GetProperty("freightTypes").EnumerateArray(), m => m.GetProperty("id").GetInt64() == cat.TypeId);
        Assert.Contains((await c.GetAsync("/api/Oem/GetOemMarketList").Ok()).EnumerateArray(), m => m.GetProperty("id").GetInt64() == cat.MarketId);
        Assert.Equal(cat.CategoryId, (await c.GetAsync($"/api/Oem/GetProductCategory?marketId={cat.MarketId}").Ok())[0].GetProperty("id").GetInt64());
        Assert.Equal(cat.TypeId, (await c.GetAsync($"/api/Oem/GetProduct?id={cat.ProductId}").Ok()).GetProperty("freightTypeId").GetInt64());
        var scanned = await c.GetAsync($"/api/Oem/GetByBarcode?barcode={cat.PropertyNos[0]}").Ok();
        // No order holds the first unit yet, so its barcode scan finds it and reports it free to
        // ship.
        Assert.Equal((cat.StockIds[0], true), (scanned.GetProperty("stock").GetProperty("id").GetInt64(), scanned.GetProperty("isShipAvailable").GetBoolean()));
        foreach (var what in new[] { "Order", "Product", "Stock", "StockRepairing" })
            Assert.True((await c.GetAsync($"/api/Oem/IsAuthModify{what}").Ok()).GetBoolean());

        var orderId = await OemOrderTests.NewOrder(c, cat, 2);
        var detailId = await DetailId(orderId);
        Assert.Equal(cat.Zip, (await c.GetAsync($"/api/Oem/GetOrder?id={orderId}").Ok()).GetProperty("delivery").GetProperty("zipCode").GetString());
        Assert.Equal("Ann", (await c.GetAsync($"/api/Oem/GetRecycleOrder?id={orderId}").Ok()).GetProperty("delivery").GetProperty("receiver").GetString());
        Assert.Equal(100, (await c.GetAsync($"/api/Oem/GetPackingByOrderId?id={orderId}").Ok()).GetProperty("enStatus").GetInt32());
        // Take-back freight for the catalogue zip and product comes from the same line as the
        // order: 150.
        var freight = await c.PostAsJsonAsync("/api/Oem/HandleRecycleFreightage", new { MarketId = cat.MarketId, ZipCode = cat.Zip, ProductIds = new[] { cat.ProductId } }).Ok();
        Assert.Equal(150m, freight.GetDecimal());

        // Take back the first unit, then update the slip to both: it is received (已回收) with its units (600), which wait for cleaning.
        var recycle = await c.PostAsJsonAsync("/api/Oem/CreateRecycle", Recycle(orderId, detailId, cat, 2, 0)).Ok();
        var recycleId = recycle.GetProperty("id").GetInt64();
        // A new slip takes the 150 freight and the catalogue's area, and starts at 100.
        Assert.Equal((150m, cat.AreaId, 100), (recycle.GetProperty("freightage").GetDecimal(), recycle.GetProperty("freightAreaId").GetInt64(), recycle.GetProperty("enStatus").GetInt32()));
        var got = await c.GetAsync($"/api/Oem/GetRecycle?id={recycleId}").Ok();
        Assert.Equal(cat.MarketId, got.GetProperty("oemMarketId").GetInt64());
        // Only the ticked unit 0 is saved on the slip, though both units were listed.
        Assert.Equal(new[] { cat.StockIds[0] }, got.GetProperty("details")[0].GetProperty("stocks").EnumerateArray().Select(s => s.GetProperty("stockId").GetInt64()));

        // Ticking both units on update makes the slip received: it moves to 300 and both units to
        // 600.
        await c.Patch("/api/Oem/UpdateRecycle", Recycle(recycleId, detailId, cat, 2, 0, 1)).Ok();
        got = await c.GetAsync($"/api/Oem/GetRecycle?id={recycleId}").Ok();
        Assert.Equal(300, got.GetProperty("enStatus").GetInt32());
        Assert.Equal(new[] { 600, 600 }, got.GetProperty("details")[0].GetProperty("stocks").EnumerateArray().Select(s => s.GetProperty("enStatus").GetInt32()));
        using (var db = TestDb.Context())
            Assert.Equal(2, await db.Set<OemStockEventLog>().CountAsync(e => cat.StockIds.Contains(e.StockId) && e.EN_Type == 100));
        // A received slip can't be deleted; updating it again puts it (and its units) back to 待回收, and then it can.
        var refused = await c.DeleteAsync($"/api/Oem/DeleteRecycle?id={recycleId}");
        var refusal = Json(await refused.Content.ReadAsStringAsync());
        // A refusal's body carries its own HttpStatusCode and Code fields; a received slip gives
        // 836.
        Assert.Equal((HttpStatusCode.BadRequest, 400, 836), (refused.StatusCode, refusal.GetProperty("HttpStatusCode").GetInt32(), refusal.GetProperty("Code").GetInt32()));
        await c.Patch("/api/Oem/UpdateRecycle", Recycle(recycleId, detailId, cat, 2, 0, 1)).Ok();
        var deleted = await c.DeleteAsync($"/api/Oem/DeleteRecycle?id={recycleId}").Ok();
        // A successful delete answers with HttpStatusCode 200 and Code 0 in the body.
        Assert.Equal((200, 0), (deleted.GetProperty("HttpStatusCode").GetInt32(), deleted.GetProperty("Code").GetInt32()));
        Assert.Equal(HttpStatusCode.BadRequest, (await c.GetAsync($"/api/Oem/GetRecycle?id={recycleId}")).StatusCode);

        // The other delete (RecordDelete) also drops the slip and restores the shipping address from the take-back one.
        recycleId = (await c.PostAsJsonAsync("/api/Oem/CreateRecycle", Recycle(orderId, detailId, cat, 2, 1)).Ok()).GetProperty("id").GetInt64();
        // The route is used as it stands; this delete drops the slip just like DeleteRecycle.
        await c.PostAsync($"/api/Oem/RecordDelete/Cases/History/Delete?id={recycleId}", null).Ok();
        Assert.Equal(HttpStatusCode.BadRequest, (await c.GetAsync($"/api/Oem/GetRecycle?id={recycleId}")).StatusCode);
        // After the delete, the order's delivery zip is the catalogue's again.
        Assert.Equal(cat.Zip, (await c.GetAsync($"/api/Oem/GetOrder?id={orderId}").Ok()).GetProperty("delivery").GetProperty("zipCode").GetString());
    }

    [Fact]
    public async Task TakeBackRefusesUnitsNotRentedAndZipsWithoutFreight()
    {
        var c = await _admin.SignedIn();
        var cat = await NewCatalogue(c, stocks: 3);
        var orderId = await OemOrderTests.NewOrder(c, cat, 2);
        var detailId = await DetailId(orderId);
        // Nothing ticked, or a unit that is not out on the order (可租用), is refused (835).
        foreach (var body in new[] { Recycle(orderId, detailId, cat, 2), Recycle(orderId, detailId, cat, 3, 0, 2) })
        {
            var r = await c.PostAsJsonAsync("/api/Oem/CreateRecycle", body);
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
            Assert.Equal(835, Json(await r.Content.ReadAsStringAsync()).GetProperty("Code").GetInt32());
        }
        var f = await c.PostAsJsonAsync("/api/Oem/HandleRecycleFreightage", new { MarketId = cat.MarketId, ZipCode = "00000", ProductIds = new[] { cat.ProductId } });
        // A zip without a price line gives 834.
        Assert.Equal(834, Json(await f.Content.ReadAsStringAsync()).GetProperty("Code").GetInt32());
        // A negated order id matches no order and is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.GetAsync($"/api/Oem/GetOrder?id={-orderId}")).StatusCode);

        // A member of the market holding only 代工_出貨管理 (6600): may see the order, not take back; -1 means its own market.
        var (memberId, username) = await c.NewMember(cat.MarketId);
        // With only right 6600, the new member can read the order but not the take-back view, and
        // cannot create a slip.
        await c.Send(HttpMethod.Post, "/api/MemberAuth/Update", new { memberId, authId = 6600, isChecked = true });
        var member = await _admin.SignedIn(username, "Pass1234");
        Assert.True((await member.GetAsync("/api/Oem/IsAuthModifyOrder").Ok()).GetBoolean());
        Assert.False((await member.GetAsync("/api/Oem/IsAuthModifyStock").Ok()).GetBoolean());
        await member.GetAsync($"/api/Oem/GetOrder?id={orderId}").Ok();
        await member.Refused(HttpMethod.Get, $"/api/Oem/GetRecycleOrder?id={orderId}");
        await member.Refused(HttpMethod.Post, "/api/Oem/CreateRecycle", Recycle(orderId, detailId, cat, 2, 0));
        // MarketId -1 selects the member's own market, so the picker lists only this catalogue's
        // product.
        var picker = await member.PostAsJsonAsync("/api/OemOrder/GetProductListWithStock", new { CurrentPage = 1, PageSize = 10, MarketId = -1 }).Ok();
        Assert.Equal(cat.ProductId, picker.GetProperty("list").EnumerateArray().Single().GetProperty("id").GetInt64());
    }
}
