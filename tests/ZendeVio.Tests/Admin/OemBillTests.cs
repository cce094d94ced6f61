/*
 * Builds a month of OEM bills for a fresh market and checks them through the bill, invoice, verify
 * and export endpoints. NewBills drives the API to ship and take back two units, clean both and
 * repair one. It then writes the two dates that no endpoint sets, so every bill falls between
 * yesterday and today, the window that Query asks for. It returns the ids that each verify mark
 * needs. Each test starts from its own market, so counts stay exact in the shared database.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NPOI.XSSF.UserModel;
using Xunit;
using ZendeVio.Core.Entities;
using ZendeVio.Infrastructure.Data.Repositories;
using static ZendeVio.Tests.Admin.OemData;

namespace ZendeVio.Tests.Admin;

/// <summary> OEM bills: shipment, cleaning and repair bills and invoices, verify and restore, ExportBill (.xlsx). </summary>
public class OemBillTests : IClassFixture<AdminFactory>
{
    private readonly AdminFactory _admin;
    public OemBillTests(AdminFactory admin) => _admin = admin;

    /// <summary>
    /// Holds the catalogue plus the ids of the packing, the take-back, the cleaning events and the
    /// repairs, the four kinds that UpdateVerified marks.
    /// </summary>
    public record Bills(OemCatalogue Cat, long PackingId, long RecycleId, List<long> CleanEventIds, List<long> RepairIds);

    /// <summary>
    /// This month's bills of a new market: an order of 2 units shipped (ConfirmQC) and taken back (CreateRecycle, UpdateRecycle), both
    /// units cleaned (Stock/ConfirmQC to 清潔中) at the model's 800 cleaning charge, and repairs of 300 and 200. No job writes the
    /// packing's received date or the take-back's schedule date (their lists are not in this back-office): set through the repositories.
    /// </summary>
    public static async Task<Bills> NewBills(HttpClient c)
    {
        var cat = await NewCatalogue(c);
        var modelNo = (await c.GetAsync($"/api/OemProductMain/Get?id={cat.ProductId}").Ok()).GetProperty("modelNo").GetString();
        // The 800 charge and the "Cleaning " name come back on each clean bill row for this model.
        await c.PostAsJsonAsync("/api/OemCharge/Create", new { MarketId = cat.MarketId, ModelNo = modelNo, Name = "Cleaning " + modelNo, Charge = 800, enType = 100 }).Ok();
        var orderId = await OemOrderTests.NewOrder(c, cat, 2);
        var detailId = await OemRecycleTests.DetailId(orderId);
        await c.Patch($"/api/OemOrder/ConfirmQC?id={orderId}", new { }).Ok();
        // The take-back is created and then updated with the same values for the two units.
        var recycleId = (await c.PostAsJsonAsync("/api/Oem/CreateRecycle", OemRecycleTests.Recycle(orderId, detailId, cat, 2, 0, 1)).Ok()).GetProperty("id").GetInt64();
        await c.Patch("/api/Oem/UpdateRecycle", OemRecycleTests.Recycle(recycleId, detailId, cat, 2, 0, 1)).Ok();
        // The cleaning events read back below are the type 300 events of these units after this
        // step.
        await c.PostAsJsonAsync("/api/Stock/ConfirmQC", new { Status = 700, List = cat.StockIds.Select(s => new { StockId = s, enStockType = 200, IsChecked = true }) }).Ok();
        foreach (var cost in new[] { 300, 200 })
            await c.PostAsJsonAsync("/api/OemStockRepairing/Create", new { StockId = cat.StockIds[0], RepaireDate = DateTime.Today, Items = "wheel", Staff = "Bob", enStatus = 100, Cost = cost }).Ok();

        using var db = TestDb.Context();
        // The outgoing packing (type 200) of the order gets today's received date, which puts it
        // inside the query window.
        var packing = await db.Set<PackingMain>().SingleAsync(p => p.OrderMainId == orderId && p.EN_Type == 200);
        packing.ReceivedDate = DateTime.Today;
        await new EFRepository<PackingMain>(db).UpdateAsync(packing, 1);
        var recycle = await db.Set<RecycleMain>().SingleAsync(r => r.Id == recycleId);
        recycle.ScheduleDate = DateTime.Today;
        await new EFRepository<RecycleMain>(db).UpdateAsync(recycle, 1);
        // Type 300 events of the two units become the clean bill lines; the repairs are those on
        // the first unit.
        var events = await db.Set<OemStockEventLog>().Where(e => cat.StockIds.Contains(e.StockId) && e.EN_Type == 300).Select(e => e.Id).ToListAsync();
        var repairs = await db.Set<OemStockRepairing>().Where(r => r.StockId == cat.StockIds[0]).Select(r => r.Id).ToListAsync();
        return new Bills(cat, packing.Id, recycleId, events, repairs);
    }

    /// <summary>
    /// The window runs from yesterday to today. Verified stays -1 unless a test asks for 0, which
    /// lists unmarked rows, or 1, which lists marked ones.
    /// </summary>
    public static object Query(long marketId, int verified = -1) => new { MarketId = marketId, StartDate = DateTime.Today.AddDays(-1), EndDate = DateTime.Today, Verified = verified };

    [Fact]
    public async Task BillsInvoicesVerifyAndExportWorkThroughTheApi()
    {
        var c = await _admin.SignedIn();
        var b = await NewBills(c);
        var m = b.Cat.MarketId;

        var ship = await c.PostAsJsonAsync("/api/Oem/GetShipmentBill", Query(m)).Ok();
        // Two shipment rows, the packing and then the take-back after sorting by charge type, each
        // priced 150 for 2 units.
        Assert.Equal(new[] { (200, b.PackingId, 150m, 2), (300, b.RecycleId, 150m, 2) },
            ship.EnumerateArray().Select(r => (r.GetProperty("chargeType").GetInt32(), r.GetProperty("chargeTypeId").GetInt64(), r.GetProperty("subTotal").GetDecimal(), r.GetProperty("stocks").GetArrayLength())).OrderBy(r => r.Item1));
        Assert.All(ship.EnumerateArray(), r => Assert.Equal("FA", r.GetProperty("freightModelNo").GetString()));
        var clean = await c.PostAsJsonAsync("/api/Oem/GetCleanBill", Query(m)).Ok();
        // One 800 row for each cleaned unit.
        Assert.Equal(new[] { 800m, 800m }, clean.EnumerateArray().Select(r => r.GetProperty("charge").GetDecimal()));
        Assert.StartsWith("Cleaning ", clean[0].GetProperty("chargeName").GetString());
        var repair = await c.PostAsJsonAsync("/api/Oem/GetRepairBill", Query(m)).Ok();
        // 300 + 200 from the two repairs.
        Assert.Equal(500, repair.EnumerateArray().Sum(r => r.GetProperty("cost").GetInt32()));

        // Invoices: amounts include 5% tax, rounded per line.
        var shipInvoice = await c.PostAsJsonAsync("/api/Oem/GetShipmentBillInvoice", Query(m)).Ok();
        // Each 150 line splits as 150 / 1.05 = 142.86, rounded to 143, plus 7 tax; two lines give
        // 286 + 14 = 300.
        Assert.Equal((286m, 14m, 300m), (shipInvoice.GetProperty("subtotal").GetDecimal(), shipInvoice.GetProperty("totalTax").GetDecimal(), shipInvoice.GetProperty("totalAmt").GetDecimal()));
        Assert.Equal("Oem Co.", shipInvoice.GetProperty("buyer").GetProperty("title").GetString());
        var cleanInvoice = await c.PostAsJsonAsync("/api/Oem/GetCleanBillInvoice", Query(m)).Ok();
        // The two cleanings merge into one line of qty 2: 1600 / 1.05 = 1523.8, rounded to 1524,
        // plus 76 tax.
        Assert.Equal((2, 1524m, 76m, 1600m), (cleanInvoice.GetProperty("list")[0].GetProperty("qty").GetInt32(), cleanInvoice.GetProperty("subtotal").GetDecimal(), cleanInvoice.GetProperty("totalTax").GetDecimal(), cleanInvoice.GetProperty("totalAmt").GetDecimal()));
        Assert.Equal(500m, (await c.PostAsJsonAsync("/api/Oem/GetRepairBillInvoice", Query(m)).Ok()).GetProperty("totalAmt").GetDecimal());

        var export = await c.PostAsJsonAsync("/api/Oem/ExportBill", Query(m));
        Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", export.Content.Headers.ContentType!.MediaType);
        // The response bytes are opened as a workbook to check the sheet count and the contents of
        // the cells.
        var book = new XSSFWorkbook(new MemoryStream(await export.Content.ReadAsByteArrayAsync()));
        Assert.Equal(6, book.NumberOfSheets);
        var cells = Enumerable.Range(0, book.NumberOfSheets).SelectMany(i => Cells(book.GetSheetAt(i))).ToList();
        Assert.Contains(b.Cat.PropertyNos[0], cells);
        // Cells are joined with "|", so the buyer title may match inside any cell's text, not only
        // a whole cell.
        Assert.Contains("Oem Co.", string.Join("|", cells));
    }

    public static IEnumerable<string> Cells(NPOI.SS.UserModel.ISheet sheet)
    {
        // Rows run from 0 to LastRowNum inclusive, and a missing row yields nothing instead of
        // throwing. Numeric cells go through double.ToString, so 150 reads as "150".
        for (var r = 0; r <= sheet.LastRowNum; r++)
            foreach (var cell in sheet.GetRow(r)?.Cells ?? new List<NPOI.SS.UserModel.ICell>())
                yield return cell.CellType == NPOI.SS.UserModel.CellType.Numeric ? cell.NumericCellValue.ToString() : cell.ToString();
    }

    [Fact]
    public async Task VerifyMarksEachKindOfBillAndRestoreUndoesIt()
    {
        var c = await _admin.SignedIn();
        var b = await NewBills(c);
        var m = b.Cat.MarketId;
        // Charge type 200 marks the packing, 300 the take-back, 100 each cleaning event and 400
        // each repair: six marks in all.
        var marks = new[] { new { ChargeType = 200, ChargeTypeId = b.PackingId }, new { ChargeType = 300, ChargeTypeId = b.RecycleId } }
            .Concat(b.CleanEventIds.Select(id => new { ChargeType = 100, ChargeTypeId = id }))
            .Concat(b.RepairIds.Select(id => new { ChargeType = 400, ChargeTypeId = id })).ToArray();
        async Task<int[]> Counts(int verified) => new[]
        {
            (await c.PostAsJsonAsync("/api/Oem/GetShipmentBill", Query(m, verified)).Ok()).GetArrayLength(),
            (await c.PostAsJsonAsync("/api/Oem/GetCleanBill", Query(m, verified)).Ok()).GetArrayLength(),
            (await c.PostAsJsonAsync("/api/Oem/GetRepairBill", Query(m, verified)).Ok()).GetArrayLength(),
        };
        // Before marking, every bill counts as unverified: two shipment rows, two cleanings and
        // two repairs.
        Assert.Equal(new[] { 2, 2, 2 }, await Counts(0));
        await c.Patch("/api/Oem/UpdateVerified", marks).Ok();
        Assert.Equal(new[] { 0, 0, 0 }, await Counts(0));
        Assert.Equal(new[] { 2, 2, 2 }, await Counts(1));
        // Restoring only the first mark, the packing, returns one shipment row to the unverified
        // list.
        await c.Patch("/api/Oem/RestoreVerified", marks.Take(1)).Ok();
        Assert.Equal(new[] { 1, 0, 0 }, await Counts(0));
        // Another market's bills stay apart.
        Assert.Equal(new[] { 0, 0, 0 }, await Counts2(c, (await NewCatalogue(c, 0)).MarketId));
    }

    /// <summary>
    /// Gives the same three counts as the local Counts, for any market and with the default
    /// Verified value.
    /// </summary>
    private static async Task<int[]> Counts2(HttpClient c, long m) => new[]
    {
        (await c.PostAsJsonAsync("/api/Oem/GetShipmentBill", Query(m)).Ok()).GetArrayLength(),
        (await c.PostAsJsonAsync("/api/Oem/GetCleanBill", Query(m)).Ok()).GetArrayLength(),
        (await c.PostAsJsonAsync("/api/Oem/GetRepairBill", Query(m)).Ok()).GetArrayLength(),
    };
}
