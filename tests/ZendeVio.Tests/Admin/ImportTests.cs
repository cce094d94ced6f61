/*
 * Tests the rental-order import at TEST/UploadOrder, which reads an Excel workbook and turns each
 * row into orders for the account of the row's store. Workbook builds the upload in memory with
 * NPOI. NewStoreStock seeds a store, its import account, a product with EN_Recovery set, and two
 * stock items. Each test then reads the database directly through TestDb. The first test follows a
 * new rental and a return whose dates span two months. The second shows that one bad row fails the
 * whole upload and leaves no orders or stock changes behind.
 */
using System.Net;
using System.Net.Http.Headers;
using Microsoft.EntityFrameworkCore;
using NPOI.XSSF.UserModel;
using Xunit;
using ZendeVio.Core.Entities;
using Enums = ZendeVio.Core.Enums;

namespace ZendeVio.Tests.Admin;

/// <summary> TEST/UploadOrder imports rental orders of store accounts from the sheet "Import" of an Excel file. </summary>
public class ImportTests : IClassFixture<AdminFactory>
{
    private readonly AdminFactory _admin;
    public ImportTests(AdminFactory admin) => _admin = admin;

    /// <summary> The sheet: store id, property numbers (、-separated), product code, store name, type, tenant, start, end, remark. </summary>
    private static HttpContent Workbook(params (long storeId, string propertyNos, string productCode, string type, string tenant, DateTime start, DateTime end)[] rows)
    {
        // The workbook lives only in memory, and its sheet must be named Import since that is the
        // sheet the endpoint reads.
        using var book = new XSSFWorkbook();
        var sheet = book.CreateSheet("Import");
        var dates = book.CreateCellStyle();
        // Start and end cells get a yyyy/mm/dd format, so they are stored as Excel dates rather
        // than text.
        dates.DataFormat = book.CreateDataFormat().GetFormat("yyyy/mm/dd");
        var head = sheet.CreateRow(0);
        // Row 0 holds the nine column titles in column order; data rows begin at row 1.
        foreach (var (title, i) in new[] { "通路編號", "清消廠產編", "資產編號", "門市", "類型", "承租人", "起", "迄", "備註" }.Select((t, i) => (t, i)))
            head.CreateCell(i).SetCellValue(title);
        for (var r = 0; r < rows.Length; r++)
        {
            var row = sheet.CreateRow(r + 1);
            // The store id is written as text. Column 3 always holds the same store name, and
            // column 8 a remark naming the row.
            row.CreateCell(0).SetCellValue(rows[r].storeId.ToString());
            row.CreateCell(1).SetCellValue(rows[r].propertyNos);
            row.CreateCell(2).SetCellValue(rows[r].productCode);
            row.CreateCell(3).SetCellValue("Store");
            row.CreateCell(4).SetCellValue(rows[r].type);
            row.CreateCell(5).SetCellValue(rows[r].tenant);
            foreach (var (c, d) in new[] { (6, rows[r].start), (7, rows[r].end) })
            {
                row.CreateCell(c).SetCellValue(d);
                row.GetCell(c).CellStyle = dates;
            }
            row.CreateCell(8).SetCellValue("row " + (r + 1));
        }
        using var ms = new MemoryStream();
        // Writing with leaveOpen true keeps the stream usable for ToArray after NPOI has finished.
        book.Write(ms, true);
        var file = new ByteArrayContent(ms.ToArray());
        file.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        // Sent as a multipart form: the field is named file, with an .xlsx name and the
        // spreadsheet content type.
        return new MultipartFormDataContent { { file, "file", "import.xlsx" } };
    }

    /// <summary> A store with its import account (store_{id}@rental.example), a product returned after use, and its stock. </summary>
    private static async Task<(Store store, User account, ProductMain product, List<Stock> stocks)> NewStoreStock()
    {
        var (_, store, _) = await TestData.NewShop();
        // The import matches rows to this account through the store id; in the second test a
        // negative id finds no account.
        var account = await TestData.Add(new User { Username = $"store_{store.Id}@rental.example", Name = "Store account", Type = 200, Status = 1, StoreId = store.Id, Mobile = "0911000000" });
        var product = await TestData.NewProduct((await TestData.NewCategory()).Id, (await TestData.NewFreightType()).Id, monthly: 900);
        // Sets EN_Recovery on the saved product through its own short-lived context, which is
        // disposed before the stocks are created.
        using (var db = TestDb.Context())
        {
            (await db.ProductMain.SingleAsync(p => p.Id == product.Id)).EN_Recovery = 1;
            await db.SaveChangesAsync();
        }
        // Two stock items: index 0 is rented by the new-rental row, and index 1 is named by the
        // return row.
        return (store, account, product, await TestData.NewStocks(product.Id, 2));
    }

    [Fact]
    public async Task SheetCreatesRentalsRenewalsReturnsAndPutsStockOut()
    {
        var (store, account, product, stocks) = await NewStoreStock();
        // The return row runs from two months back to today, which is two months and a day
        // counting both ends.
        var start = DateTime.Today.AddMonths(-2);
        // SignedIn(null) gives a client that is not signed in, and the import still answers
        // success with it.
        var client = await _admin.SignedIn(null);
        // The second row's property cell adds an unknown number after 、 and the upload still
        // succeeds, whereas a cell holding only an unknown number fails in the next test.
        var r = await client.PostAsync("/api/TEST/UploadOrder", Workbook(
            (store.Id, stocks[0].PropertyNo, product.ProductCode, "新租", "Tenant T", DateTime.Today.AddDays(-3), DateTime.Today.AddDays(-3).AddMonths(1).AddDays(-1)),
            (store.Id, stocks[1].PropertyNo + "、NO-SUCH", product.ProductCode, "歸還", "", start, DateTime.Today)));
        Assert.Equal("success", await r.Content.ReadAsStringAsync());

        using var db = TestDb.Context();
        var orders = await db.OrderMain.Where(o => o.UserId == account.Id).OrderBy(o => o.Id).ToListAsync();
        // Four orders: one from the new-rental row, and three from the return row (its first order
        // plus two renewals).
        Assert.Equal(4, orders.Count);
        // Every imported order carries the 匯入 source.
        Assert.All(orders, o => Assert.Equal((int)Enums.OrderMain.Source.匯入, o.EN_Source));
        var rental = orders[0];
        // The rental keeps the tenant's name, is 使用中, and is owned by the row's store.
        Assert.Equal(("Tenant T", (int)Enums.OrderMain.Status.使用中, store.Id), (rental.TenantName, rental.EN_Status, rental.OwnerStoreId));
        var line = await db.OrderDetail.SingleAsync(d => d.OrderId == rental.Id);
        // The unit price 900 is the monthly price given to the product in NewStoreStock.
        Assert.Equal((900, (int)Enums.OrderDetail.Status.使用中), (line.UnitPrice, line.EN_Status));
        Assert.Equal(stocks[0].Id, (await db.OrderDetailStock.SingleAsync(s => s.OrderDetailId == line.Id)).StockId);
        var stock = await db.Stock.SingleAsync(s => s.Id == stocks[0].Id);
        // The rented stock now points at the store and at the rental order, with status 出租中.
        Assert.Equal(((short)Enums.Stock.Status.出租中, store.Id, rental.Id), (stock.Status, stock.StoreId, stock.OrderMainId));
        // The order's address is tied to the same store.
        Assert.Equal((long)store.Id, (await db.OrderAddress.FirstAsync(a => a.OrderId == rental.Id)).StoreId);

        // two months and a day: the first order and two renewals, the last one returned with a pick-up
        var (first, renewals) = (orders[1], orders.Skip(2).ToList());
        // The return row's empty tenant cell comes out as *, and its first order is left at 待結案.
        Assert.Equal(("*", (int)Enums.OrderMain.Status.待結案), (first.TenantName, first.EN_Status));
        // Both renewals link back to the first order through OriginalId and have type 續租.
        Assert.All(renewals, o => Assert.Equal((first.Id, (int)Enums.OrderMain.Type.續租), (o.OriginalId, o.EN_Type)));
        var last = await db.OrderDetail.SingleAsync(d => d.OrderId == renewals[1].Id);
        // Worked dates: the first order covers month one and the first renewal month two. The last
        // renewal runs from start plus two months to today and is marked 轉退租.
        Assert.Equal(((int)Enums.OrderDetail.Status.轉退租, DateTime.Today, start.AddMonths(2)), (last.EN_Status, last.EndDate, last.StartDate));
        // The returned renewal gets a pick-up record, still 待回收, whose detail names the product.
        var recycle = await db.RecycleMain.SingleAsync(m => m.OrderMainId == renewals[1].Id);
        Assert.Equal((int)Enums.Recycle.Status.待回收, recycle.EN_Status);
        Assert.Equal(product.Id, (await db.RecycleDetail.SingleAsync(d => d.RecycleId == recycle.Id)).ProductId);
        // The return row's stock is asserted as 出租中, the same status as the rented item.
        Assert.Equal((short)Enums.Stock.Status.出租中, (await db.Stock.SingleAsync(s => s.Id == stocks[1].Id)).Status);
    }

    [Fact]
    public async Task AnyBadRowRollsBackTheWholeSheet()
    {
        var (store, account, product, stocks) = await NewStoreStock();
        var client = await _admin.SignedIn(null);
        var day = DateTime.Today;
        // Each case pairs a good first row with one bad row and the error text expected. A
        // negative store id finds no account, an unknown property number finds no stock, and an
        // unknown product code finds no product.
        foreach (var (bad, error) in new[] { ((-store.Id, stocks[1].PropertyNo, product.ProductCode), "找不到門市帳號"),
                     ((store.Id, "NO-SUCH", product.ProductCode), "找不到庫存"), ((store.Id, stocks[1].PropertyNo, "NO-SUCH"), "找不到資產") })
        {
            var r = await client.PostAsync("/api/TEST/UploadOrder", Workbook(
                (store.Id, stocks[0].PropertyNo, product.ProductCode, "新租", "T", day, day.AddMonths(1).AddDays(-1)),
                (bad.Item1, bad.Item2, bad.Item3, "新租", "T", day, day.AddMonths(1).AddDays(-1))));
            // The reply only needs to contain the error text.
            Assert.Contains(error, await r.Content.ReadAsStringAsync());
        }
        using var db = TestDb.Context();
        // No order exists for the account after all three uploads, so the good first row was
        // undone each time.
        Assert.False(await db.OrderMain.AnyAsync(o => o.UserId == account.Id));
        // stocks[0] still has status 100, so the stock change from the good row was rolled back as
        // well.
        Assert.Equal((short)100, (await db.Stock.SingleAsync(s => s.Id == stocks[0].Id)).Status);
        // An empty file is answered with 400 Bad Request.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/TEST/UploadOrder", new MultipartFormDataContent { { new ByteArrayContent([]), "file", "empty.xlsx" } })).StatusCode);
    }
}
