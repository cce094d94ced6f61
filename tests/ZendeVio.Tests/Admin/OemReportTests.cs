/*
 * Tests the OEM reports and Excel exports against one catalogue. Repair records, QC moves and an
 * order with no units are laid down first. The first test then reads them through the repair
 * history, the stock export, the maintenance report and export, the event logs, the order
 * addresses and the category tree. The second test covers the filters: history by status, keyword
 * and unit; maintenance split into Sunday-to-Saturday weeks; and which events the log list shows.
 * Workbooks are opened with NPOI and searched as flat cell text through OemBillTests.Cells.
 */
using System.Net;
using System.Net.Http.Json;
using NPOI.XSSF.UserModel;
using Xunit;
using static ZendeVio.Tests.Admin.OemData;

namespace ZendeVio.Tests.Admin;

/// <summary> OEM reports: repair history, stock export, maintenance and its export, stock event logs, order addresses, category tree. </summary>
public class OemReportTests : IClassFixture<AdminFactory>
{
    private readonly AdminFactory _admin;
    public OemReportTests(AdminFactory admin) => _admin = admin;

    /// <summary>
    /// Wraps the response bytes in a MemoryStream and opens them as an .xlsx workbook.
    /// </summary>
    private static XSSFWorkbook Book(byte[] bytes) => new(new MemoryStream(bytes));

    [Fact]
    public async Task ReportsAndExportsWorkThroughTheApi()
    {
        var c = await _admin.SignedIn();
        var cat = await NewCatalogue(c);
        var m = cat.MarketId;
        // An order with no units still gives the market an order, which the address report lists
        // below.
        await OemOrderTests.NewOrder(c, cat, 0);
        // Two repair records on unit 0 at 300 and 200 give that unit a count of 2 and a cost of
        // 500 in the history.
        foreach (var cost in new[] { 300, 200 })
            await c.PostAsJsonAsync("/api/OemStockRepairing/Create", new { StockId = cat.StockIds[0], RepaireDate = DateTime.Today, Items = "wheel", Staff = "Bob", enStatus = 100, Cost = cost }).Ok();
        // Both units go to cleaning (700), the second then to repair (800): the maintenance report counts those logs.
        await OemPendingStockTests.QC(c, cat.StockIds[0], 700);
        await OemPendingStockTests.QC(c, cat.StockIds[1], 700);
        await OemPendingStockTests.QC(c, cat.StockIds[1], 800);

        var history = await c.PostAsJsonAsync("/api/Oem/GetRepairHistory", new { MarketId = m, StockId = -1, CurrentPage = 1, PageSize = 10 }).Ok();
        var rows = history.GetProperty("list").EnumerateArray().ToDictionary(r => r.GetProperty("propertyNo").GetString()!);
        Assert.Equal(2, rows.Count);
        // Unit 0 reports 2 repairs costing 500 and its current status 700.
        Assert.Equal((2, 500, 700), (rows[cat.PropertyNos[0]].GetProperty("repairingCount").GetInt32(), rows[cat.PropertyNos[0]].GetProperty("repairingCost").GetInt32(), (int)rows[cat.PropertyNos[0]].GetProperty("status").GetInt16()));
        Assert.NotNull(rows[cat.PropertyNos[1]].GetProperty("categoryName").GetString());

        var stockBook = Book(await (await c.PostAsJsonAsync("/api/Oem/ExportStock", new { MarketId = m, StockId = -1 })).Content.ReadAsByteArrayAsync());
        Assert.Equal(new[] { "輔具數量統計", "輔具清單" }, Enumerable.Range(0, stockBook.NumberOfSheets).Select(i => stockBook.GetSheetName(i)));
        // The summary has the four leading columns and one per status in use (清潔中, 維修中), each once.
        var head = stockBook.GetSheet("輔具數量統計").GetRow(0).Cells.Select(x => x.ToString()).ToList();
        // Six headers, none repeated: four leading columns plus one per status in use.
        Assert.Equal((6, 6), (head.Count, head.Distinct().Count()));
        var list = OemBillTests.Cells(stockBook.GetSheet("輔具清單")).ToList();
        Assert.Contains(cat.PropertyNos[0], list);
        // The list sheet carries unit 0's property number and its 500 repair cost as text.
        Assert.Contains("500", list);

        var query = new { StartDate = DateTime.Today, EndDate = DateTime.Today, PropertyNo = cat.PropertyNos[1] };
        var maintenance = await c.PostAsJsonAsync("/api/Oem/GetMaintenance", query).Ok();
        // Unit 1 has one log today under 700 and one under 800, listed in that order.
        Assert.Equal(new[] { (700, 1), (800, 1) }, maintenance.GetProperty("ltStatus").EnumerateArray().Select(s => ((int)s.GetProperty("status").GetInt16(), s.GetProperty("list").GetArrayLength())));
        var export = await c.PostAsJsonAsync("/api/Oem/ExportMaintenance", query);
        Assert.Equal(HttpStatusCode.OK, export.StatusCode);
        var mBook = Book(await export.Content.ReadAsByteArrayAsync());
        Assert.Equal(new[] { "總計", "週統計", "日統計", "明細" }, Enumerable.Range(0, mBook.NumberOfSheets).Select(i => mBook.GetSheetName(i)));
        Assert.Contains(cat.PropertyNos[1], OemBillTests.Cells(mBook.GetSheet("明細")));

        var events = await c.PostAsJsonAsync("/api/Oem/GetStockEventLogs/stock/event/logs", new { MarketId = m, CurrentPage = 1, PageSize = 10 }).Ok();
        // The market's events, sorted, are 300, 300 and 600; filtering on 600 below leaves only
        // unit 1.
        Assert.Equal(new[] { 300, 300, 600 }, events.GetProperty("list").EnumerateArray().Select(e => e.GetProperty("enType").GetInt32()).OrderBy(t => t));
        events = await c.PostAsJsonAsync("/api/Oem/GetStockEventLogs/stock/event/logs", new { MarketId = m, EventType = new[] { 600 }, CurrentPage = 1, PageSize = 10 }).Ok();
        Assert.Equal(cat.PropertyNos[1], events.GetProperty("list").EnumerateArray().Single().GetProperty("propertyNo").GetString());

        var addresses = await c.PostAsJsonAsync("/api/Oem/GetOrderAddress", new { OemMarketId = m, CurrentPage = 1, PageSize = 10 }).Ok();
        // The zero-unit order yields the market's one address row, with receiver Ann and the
        // catalogue zip.
        Assert.Equal(("Ann", cat.Zip), (addresses.GetProperty("list").EnumerateArray().Single().GetProperty("receiver").GetString(), addresses.GetProperty("list")[0].GetProperty("zipCode").GetString()));
        addresses = await c.PostAsJsonAsync("/api/Oem/GetOrderAddress", new { OemMarketId = m, Keyword = "nowhere", CurrentPage = 1, PageSize = 10 }).Ok();
        Assert.Equal(0, addresses.GetProperty("list").GetArrayLength());

        // Category tree: a child under the catalogue's category.
        await c.PostAsJsonAsync("/api/OemProductCategory/Create", new { MarketId = m, ParentId = cat.CategoryId, Name = "Child", Sort = 2, Status = 1 }).Ok();
        // Asking for the children of the catalogue's category returns only the new child.
        var children = await c.GetAsync($"/api/Oem/GetMarketProductCategoryWithParent/product-category/get?marketId={m}&parentId={cat.CategoryId}").Ok();
        Assert.Equal("Child", children.EnumerateArray().Single().GetProperty("name").GetString());
        // The tree nests the child under its parent and lists the market's single freight type.
        var tree = (await c.PostAsync("/api/Oem/GetMarketAndCategory", null).Ok()).EnumerateArray().Single(x => x.GetProperty("id").GetInt64() == m);
        Assert.Equal(cat.CategoryId, tree.GetProperty("ltCategory").EnumerateArray().Single().GetProperty("id").GetInt64());
        Assert.Equal("Child", tree.GetProperty("ltCategory")[0].GetProperty("ltChild").EnumerateArray().Single().GetProperty("name").GetString());
        Assert.Equal(cat.TypeId, tree.GetProperty("ltFreightType").EnumerateArray().Single().GetProperty("id").GetInt64());
    }

    [Fact]
    public async Task ReportFiltersWeeksAndHiddenEvents()
    {
        var c = await _admin.SignedIn();
        var cat = await NewCatalogue(c);
        await OemPendingStockTests.QC(c, cat.StockIds[0], 700);
        // Unit 0 goes to 700 and then back to 100, so both units end at 100.
        await OemPendingStockTests.QC(c, cat.StockIds[0], 100);

        // Repair history filters by status and keyword.
        async Task<int> History(object q) => (await c.PostAsJsonAsync("/api/Oem/GetRepairHistory", q).Ok()).GetProperty("list").GetArrayLength();
        // Filtering on status 100 finds both units; 700 finds none, since unit 0 has left it.
        Assert.Equal(2, await History(new { MarketId = cat.MarketId, StockId = -1, Status = new[] { 100 }, CurrentPage = 1, PageSize = 10 }));
        Assert.Equal(0, await History(new { MarketId = cat.MarketId, StockId = -1, Status = new[] { 700 }, CurrentPage = 1, PageSize = 10 }));
        Assert.Equal(0, await History(new { MarketId = cat.MarketId, StockId = -1, Keyword = "nothing-like-it", CurrentPage = 1, PageSize = 10 }));
        // Naming unit 1's id limits the history to its one row.
        Assert.Equal(1, await History(new { MarketId = cat.MarketId, StockId = cat.StockIds[1], CurrentPage = 1, PageSize = 10 }));

        // Weeks run Sunday to Saturday over the asked range; the day's log falls in the last week only.
        var start = DateTime.Today.AddDays(-10);
        var maintenance = await c.PostAsJsonAsync("/api/Oem/GetMaintenance", new { StartDate = start, EndDate = DateTime.Today, PropertyNo = cat.PropertyNos[0] }).Ok();
        var weeks = maintenance.GetProperty("list").EnumerateArray().ToList();
        // The first week starts on the Sunday on or before start: if start falls on a Wednesday
        // (DayOfWeek 3), the week starts 3 days earlier.
        Assert.Equal(start.AddDays(-(int)start.DayOfWeek).ToString("yyyy/MM/dd"), weeks[0].GetProperty("startDate").GetString());
        // Across all weeks, exactly one week has entries under its first status, and it has one
        // entry.
        Assert.Equal(new[] { 1 }, weeks.Select(w => w.GetProperty("ltStatus")[0].GetProperty("list").GetArrayLength()).Where(n => n > 0));
        Assert.Equal(1, weeks.Last().GetProperty("ltStatus")[0].GetProperty("list").GetArrayLength());

        // The back-to-rentable event (9999) is not listed among the stock events.
        var events = await c.PostAsJsonAsync("/api/Oem/GetStockEventLogs/stock/event/logs", new { MarketId = cat.MarketId, PropertyNo = cat.PropertyNos[0], CurrentPage = 1, PageSize = 10 }).Ok();
        // Of unit 0's events, only the 300 is listed.
        Assert.Equal(new[] { 300 }, events.GetProperty("list").EnumerateArray().Select(e => e.GetProperty("enType").GetInt32()));
    }
}
