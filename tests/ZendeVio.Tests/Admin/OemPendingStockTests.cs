/*
 * Tests the queue of OEM units that wait for a decision. Units are put into to-be-confirmed states
 * through the QC helper; GetPendingStock lists them by stockId with their last event type; then
 * they are confirmed or released, and the event log and stock statuses are checked. The second
 * test makes a take-back through the OemOrderTests and OemRecycleTests helpers. It shows that a
 * taken-back unit joins the queue only after its slip gets a received date, and leaves it once
 * confirmed.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Xunit;
using ZendeVio.Core.Entities;
using static ZendeVio.Tests.Admin.OemData;

namespace ZendeVio.Tests.Admin;

/// <summary> OEM pending stock (VPendingStock): list, confirm, release, item, history. </summary>
public class OemPendingStockTests : IClassFixture<AdminFactory>
{
    private readonly AdminFactory _admin;
    public OemPendingStockTests(AdminFactory admin) => _admin = admin;

    /// <summary> The QC job (Stock/ConfirmQC) puts an OEM unit in a to-be-confirmed status: 750 repair, 9900 scrap, 5100 sale. </summary>
    public static Task QC(HttpClient c, long stockId, short status) =>
        c.PostAsJsonAsync("/api/Stock/ConfirmQC", new { Status = status, List = new[] { new { StockId = stockId, enStockType = 200, IsChecked = true, Memo = "qc " + status } } }).Ok();

    [Fact]
    public async Task PendingUnitsAreListedConfirmedAndReleased()
    {
        var c = await _admin.SignedIn();
        var cat = await NewCatalogue(c, stocks: 3);
        await QC(c, cat.StockIds[0], 750);
        await QC(c, cat.StockIds[1], 9900);
        await QC(c, cat.StockIds[2], 5100);
        // Maps each listed stockId to its last event type; ToDictionary throws on a repeated id,
        // so each unit must be listed once.
        async Task<Dictionary<long, int>> Pending() => (await c.PostAsJsonAsync("/api/Oem/GetPendingStock", new { MarketId = cat.MarketId, CurrentPage = 1, PageSize = 10 }).Ok())
            .GetProperty("list").EnumerateArray().ToDictionary(s => s.GetProperty("stockId").GetInt64(), s => s.GetProperty("enLastEventType").GetInt32());
        // The three QC statuses 750, 9900 and 5100 appear as last events 400, 700 and 1000.
        Assert.Equal(new Dictionary<long, int> { [cat.StockIds[0]] = 400, [cat.StockIds[1]] = 700, [cat.StockIds[2]] = 1000 }, await Pending());

        var item = await c.GetAsync($"/api/Oem/GetStockItrm?id={cat.StockIds[0]}").Ok();
        Assert.Equal(cat.PropertyNos[0], item.GetProperty("propertyNo").GetString());
        var history = await c.GetAsync($"/api/Oem/GetStockHistory?currentPage=1&pageSize=10&stockId={cat.StockIds[1]}").Ok();
        // The unit sent to 9900 has two history entries at this point.
        Assert.Equal(2, history.GetProperty("list").GetArrayLength());

        // Confirming the repair logs 已確認維修; confirming the scrap logs 已確認報廢 and scraps the unit; releasing makes it rentable again.
        await c.GetAsync($"/api/Oem/ConfirmStock?stockId={cat.StockIds[0]}").Ok();
        await c.GetAsync($"/api/Oem/ConfirmStock?stockId={cat.StockIds[1]}").Ok();
        await c.GetAsync($"/api/Oem/ReleaseStock?stockId={cat.StockIds[2]}").Ok();
        Assert.Empty(await Pending());
        using var db = TestDb.Context();
        var events = await db.Set<OemStockEventLog>().Where(e => cat.StockIds.Contains(e.StockId)).OrderBy(e => e.Id).ToListAsync();
        // Confirming the first unit adds 500 after its 400 and leaves it at 750; confirming the
        // second adds 800 and 900 and sets it to 9999. Releasing the third adds 1200 and 9999 and
        // returns it to 100.
        Assert.Equal(new[] { 400, 500 }, events.Where(e => e.StockId == cat.StockIds[0]).Select(e => e.EN_Type));
        Assert.Equal(new[] { 700, 800, 900 }, events.Where(e => e.StockId == cat.StockIds[1]).Select(e => e.EN_Type));
        Assert.Equal(new[] { 1000, 1200, 9999 }, events.Where(e => e.StockId == cat.StockIds[2]).Select(e => e.EN_Type));
        var statuses = await db.Set<OemStock>().Where(s => cat.StockIds.Contains(s.Id)).OrderBy(s => s.Id).Select(s => s.Status).ToListAsync();
        Assert.Equal(new short[] { 750, 9999, 100 }, statuses);

        // The id -1 matches no unit, so both confirm and item lookup are refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.GetAsync("/api/Oem/ConfirmStock?stockId=-1")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await c.GetAsync("/api/Oem/GetStockItrm?id=-1")).StatusCode);
    }

    [Fact]
    public async Task TakenBackUnitsWaitForCleaningOnceReceived()
    {
        var c = await _admin.SignedIn();
        var cat = await NewCatalogue(c, stocks: 1);
        var orderId = await OemOrderTests.NewOrder(c, cat, 1);
        // The order has a single line, so its one live detail is the line to take back.
        var detailId = await OemRecycleTests.DetailId(orderId);
        var recycleId = (await c.PostAsJsonAsync("/api/Oem/CreateRecycle", OemRecycleTests.Recycle(orderId, detailId, cat, 1, 0)).Ok()).GetProperty("id").GetInt64();
        // The slip is updated with the same single ticked unit before any received date exists.
        await c.Patch("/api/Oem/UpdateRecycle", OemRecycleTests.Recycle(recycleId, detailId, cat, 1, 0)).Ok();
        async Task<int> Pending() => (await c.PostAsJsonAsync("/api/Oem/GetPendingStock", new { MarketId = cat.MarketId, CurrentPage = 1, PageSize = 10 }).Ok()).GetProperty("list").GetArrayLength();
        // Waiting for cleaning (event 100) is pending only once the slip is received; no job here writes that date.
        Assert.Equal(0, await Pending());
        // The received date is written through EFRepository on a fresh context, since the test
        // drives no endpoint that sets it.
        using (var db = TestDb.Context())
        {
            var recycle = await db.Set<RecycleMain>().SingleAsync(r => r.Id == recycleId);
            recycle.ReceivedDate = DateTime.Today;
            await new ZendeVio.Infrastructure.Data.Repositories.EFRepository<RecycleMain>(db).UpdateAsync(recycle, 1);
        }
        Assert.Equal(1, await Pending());
        // Confirming the unit empties the queue, and a barcode scan then reports it as confirmed
        // clean.
        await c.GetAsync($"/api/Oem/ConfirmStock?stockId={cat.StockIds[0]}").Ok();
        Assert.Equal(0, await Pending());
        var scanned = await c.GetAsync($"/api/Oem/GetByBarcode?barcode={cat.PropertyNos[0]}").Ok();
        Assert.True(scanned.GetProperty("isConfirmClean").GetBoolean());
    }
}
