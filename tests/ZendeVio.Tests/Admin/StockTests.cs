/*
 * Drives the back-office stock endpoints with a signed-in admin client from the shared
 * AdminFactory fixture, and checks each reply's JSON or its error code. Each test makes its own
 * product, with a new category and freight type, and its own stock items. Lists are filtered by
 * that product's id or code, so rows from other tests don't affect the assertions. Body builds the
 * full Update payload, and History reads an item's change log as (status, memo) pairs. The tests
 * cover duplicate property numbers, status changes and their log, deletion, counts per status,
 * barcode lookup, the QC list and its confirmation, and label and print data.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using static ZendeVio.Tests.Admin.Catalogue;

namespace ZendeVio.Tests.Admin;

/// <summary> Stock: list, detail, create, update, delete, history, barcode, available, status counts, QC, labels. </summary>
public class StockTests : IClassFixture<AdminFactory>
{
    /// <summary>
    /// One fixture instance is shared by every test of the class; each test calls SignedIn on it
    /// for its client.
    /// </summary>
    private readonly AdminFactory _admin;
    public StockTests(AdminFactory admin) => _admin = admin;

    /// <summary>
    /// Builds the full Update payload with an empty cover image and a fixed remark. Passing the
    /// item's own property number changes only its status; passing another item's number sets up
    /// the duplicate case.
    /// </summary>
    private static object Body(long id, long productId, string propertyNo, short status, string ablNo = "A1") =>
        new { id, productId, propertyNo, coverImage = "", ablNo, status, remark = "r" };

    /// <summary>
    /// Reads the first page, of up to 10 entries, of an item's log in the order the endpoint
    /// returns it; the deletion test shows the newest entry comes first.
    /// </summary>
    private static async Task<(short status, string memo)[]> History(HttpClient admin, long stockId) =>
        (await Get(admin, $"/api/Stock/GetHistory?currentPage=1&pageSize=10&stockId={stockId}")).GetProperty("list").EnumerateArray()
            .Select(h => (h.GetProperty("status").GetInt16(), h.GetProperty("memo").GetString())).ToArray();

    [Fact]
    public async Task StockIsCreatedListedChangedWithLogsAndDeleted()
    {
        var admin = await _admin.SignedIn();
        var p = await NewProduct(admin, await NewCategory(admin), await NewFreightType(admin));
        // Each item comes from its own call that creates one item, and element 0 of each result is
        // kept.
        var (s1, s2) = ((await NewStocks(admin, p.Id, 1))[0], (await NewStocks(admin, p.Id, 1))[0]);
        // Reusing s1's number with spaces around it is still refused with 702, so the duplicate
        // check compares the trimmed number.
        Assert.Equal(702, await Error(await admin.PostAsJsonAsync("/api/Stock/Create", new { productId = p.Id, propertyNo = " " + s1.propertyNo + " ", status = 100 })));

        var item = await Get(admin, $"/api/Stock/Get?id={s1.id}");
        // The detail echoes the number unpadded, and the stored row has StoreId -1, read straight
        // from the database.
        using (var db = TestDb.Context())
            Assert.Equal((s1.propertyNo, -1L), (item.GetProperty("propertyNo").GetString(), (await db.FindAsync<ZendeVio.Core.Entities.Stock>(s1.id))!.StoreId));
        // This is the display text that goes with status 100, the status the helper gives new
        // items.
        Assert.Equal("可租用（佳醫在庫）", item.GetProperty("statusString").GetString());

        // s1 keeps its own property number, so only its status moves to 700 and no duplicate is
        // raised.
        await Patch(admin, "/api/Stock/Update", Body(s1.id, p.Id, s1.propertyNo, 700));
        // Update applies the same duplicate rule as Create: s2 can't take s1's number.
        Assert.Equal(702, await Error(await admin.PatchAsJsonAsync("/api/Stock/Update", Body(s2.id, p.Id, s1.propertyNo, 100))));
        // The status filter takes an array; only s1 is at 700, so the list is just [s1].
        var page = await Post(admin, "/api/Stock/GetStockList", new { productId = p.Id, status = new[] { 700 }, currentPage = 1, pageSize = 10 });
        Assert.Equal(new[] { s1.id }, page.GetProperty("list").EnumerateArray().Select(s => s.GetProperty("id").GetInt64()));
        // Without a status filter, both items of the product count, so totalRecord is 2.
        Assert.Equal(2, (await Post(admin, "/api/Stock/GetStockList", new { productId = p.Id, currentPage = 1, pageSize = 10 })).GetProperty("pager").GetProperty("totalRecord").GetInt32());

        await Delete(admin, $"/api/Stock/Delete?id={s1.id}");
        // After deletion the item is treated as missing: Get and, on the next line, Update both
        // answer 404.
        Assert.Equal(404, await Error(await admin.GetAsync($"/api/Stock/Get?id={s1.id}")));
        Assert.Equal(404, await Error(await admin.PatchAsJsonAsync("/api/Stock/Update", Body(s1.id, p.Id, s1.propertyNo + "x", 100))));
        // Newest first: the delete is logged with the status the item had (700), then the update
        // to 700, then the create at 100.
        Assert.Equal(new[] { ((short)700, "輔具管理-庫存刪除"), ((short)700, "輔具管理-庫存異動"), ((short)100, "輔具管理-新增庫存") }, await History(admin, s1.id));
        // A deleted item's property number may be used again.
        await Post(admin, "/api/Stock/Create", new { productId = p.Id, propertyNo = s1.propertyNo, status = 100 });
    }

    [Fact]
    public async Task LookUpsCountByStatusFindByBarcodeAndListTheAvailable()
    {
        var admin = await _admin.SignedIn();
        var p = await NewProduct(admin, await NewCategory(admin), await NewFreightType(admin));
        // Three items start at 100; the next line moves the third to 800, leaving 2 at 100 and 1
        // at 800.
        var stocks = await NewStocks(admin, p.Id, 3);
        await Patch(admin, "/api/Stock/Update", Body(stocks[2].id, p.Id, stocks[2].propertyNo, 800));
        // A fourth item with status 9999, a value the status counts should not report.
        await NewStocks(admin, p.Id, 1, status: 9999);

        // ToDictionary would throw if a status came back twice, so this also checks there is one
        // row per status.
        var counts = (await Get(admin, $"/api/Stock/GetStockStatusList?productId={p.Id}")).EnumerateArray()
            .ToDictionary(s => s.GetProperty("status").GetInt32(), s => s.GetProperty("cnt").GetInt32());
        // Status 600 is reported with a count of 0, so the endpoint lists its known statuses even
        // when no item has them.
        Assert.Equal((2, 1, 0), (counts[100], counts[800], counts[600]));
        Assert.False(counts.ContainsKey(9999));

        var available = await Get(admin, $"/api/Stock/GetAvailableList?productId={p.Id}");
        // Only the two items at 100 are available, ordered by property number in ordinal order;
        // the 800 and 9999 items are left out.
        Assert.Equal(stocks.Take(2).OrderBy(s => s.propertyNo, StringComparer.Ordinal).Select(s => s.id), available.EnumerateArray().Select(s => s.GetProperty("id").GetInt64()));

        // The barcode is sent with a trailing encoded space and still matches, so the lookup trims
        // it.
        var found = await Get(admin, $"/api/Stock/GetByBarcode?barcode={stocks[0].propertyNo}%20");
        Assert.Equal((p.Name, stocks[0].id, true), (found.GetProperty("product").GetProperty("name").GetString(), found.GetProperty("stock").GetProperty("id").GetInt64(), found.GetProperty("isBind").GetBoolean()));
        // The item moved to 800 comes back with isBind false, while the status-100 item above has
        // true.
        Assert.False((await Get(admin, $"/api/Stock/GetByBarcode?barcode={stocks[2].propertyNo}")).GetProperty("isBind").GetBoolean());
        // Unique makes a barcode no item has, which gives 404.
        Assert.Equal(404, await Error(await admin.GetAsync("/api/Stock/GetByBarcode?barcode=" + TestData.Unique("none"))));

        // GetList returns one row per product, with id being the product id; Single checks the
        // product code matches only this product.
        var byProduct = (await Post(admin, "/api/Stock/GetList", new { currentPage = 1, pageSize = 10, keyword = p.ProductCode })).GetProperty("list").EnumerateArray().Single();
        Assert.Equal(p.Id, byProduct.GetProperty("id").GetInt64());
        var statuses = byProduct.GetProperty("ltStatus").EnumerateArray().ToDictionary(s => s.GetProperty("status").GetInt32(), s => s.GetProperty("count").GetInt32());
        // The per-product ltStatus gives the same 2 and 1 as GetStockStatusList.
        Assert.Equal((2, 1), (statuses[100], statuses[800]));

        // Wheelchairs are counted per seat width instead.
        var width = await TestData.NewSeatWidth();
        // Products in the category the SysConfig key names get their counts grouped by seat width.
        var chair = await NewProduct(admin, await TestData.WheelchairCategoryId(), await NewFreightType(admin));
        await NewStocks(admin, chair.Id, 2, seatWidthAttrId: width.Id);
        var chairRow = (await Post(admin, "/api/Stock/GetList", new { currentPage = 1, pageSize = 10, keyword = chair.ProductCode })).GetProperty("list")[0];
        var byWidth = chairRow.GetProperty("ltSeatWidthAttrs").EnumerateArray().Single();
        Assert.Equal(width.Id, byWidth.GetProperty("id").GetInt64());
        // Both items made with this width are at 100, so that width's status-100 count is 2.
        Assert.Equal(2, byWidth.GetProperty("ltStatus").EnumerateArray().Single(s => s.GetProperty("status").GetInt32() == 100).GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task RecycledStockIsListedForQcAndConfirmedToTheNextStatusWithALog()
    {
        var admin = await _admin.SignedIn();
        var p = await NewProduct(admin, await NewCategory(admin), await NewFreightType(admin));
        // Two items start at 600, the status that puts them on the pending QC list.
        var stocks = await NewStocks(admin, p.Id, 2, status: 600);
        // The QC list covers the whole test database, so the ids are narrowed to this test's
        // product before comparing.
        async Task<long[]> Listed(int listType) => (await Post(admin, "/api/Stock/GetMaintainQcList", new { listType })).GetProperty("list").EnumerateArray()
            .Where(s => s.GetProperty("productId").GetInt64() == p.Id).Select(s => s.GetProperty("stockId").GetInt64()).ToArray();

        // The raw reply is kept to read its "stock" total, which counts every listed item, not
        // only this test's.
        var pending = await Post(admin, "/api/Stock/GetMaintainQcList", new { listType = 100 });
        Assert.Equal(stocks.OrderBy(s => s.propertyNo, StringComparer.Ordinal).Select(s => s.id), await Listed(100));
        // At least 2, because other tests' items at 600 are in the same total.
        Assert.True(pending.GetProperty("stock").GetInt32() >= 2);
        Assert.Empty(await Listed(400));
        // For this product's items, listType 0 returns the same ids as listType 100.
        Assert.Equal(await Listed(100), await Listed(0));

        // Only entries with isChecked true move to the target status 700; the unchecked one stays
        // where it was.
        await Post(admin, "/api/Stock/ConfirmQC", new
        {
            status = 700,
            list = new[] { new { stockId = stocks[0].id, enStockType = 100, isChecked = true }, new { stockId = stocks[1].id, enStockType = 100, isChecked = false } },
        });
        // The unchecked item is still pending, and the confirmed one now shows under listType 400.
        Assert.Equal(new[] { stocks[1].id }, await Listed(100));
        Assert.Equal(new[] { stocks[0].id }, await Listed(400));
        // The newest log entry of the confirmed item has status 700 and the QC memo.
        Assert.Equal(((short)700, "回收／清消／維修／報廢"), (await History(admin, stocks[0].id))[0]);
        Assert.Equal(700, (await Get(admin, $"/api/Stock/Get?id={stocks[0].id}")).GetProperty("status").GetInt32());
    }

    [Fact]
    public async Task LabelsCarryTheProductTheSeatWidthAScanLinkAndCodes()
    {
        var admin = await _admin.SignedIn();
        var p = await NewProduct(admin, await NewCategory(admin), await NewFreightType(admin));
        var width = await TestData.NewSeatWidth();
        // A single item tagged with a new seat width, so the label's seatWidth can be checked.
        var s = (await NewStocks(admin, p.Id, 1, seatWidthAttrId: width.Id))[0];

        var label = await Get(admin, $"/api/Stock/GetStockItrm?id={s.id}");
        // The label joins the product's name and code, the item's property number and the name of
        // its seat width.
        Assert.Equal((p.Name, p.ProductCode, s.propertyNo, width.Name), (label.GetProperty("productName").GetString(), label.GetProperty("productCode").GetString(),
            label.GetProperty("propertyNo").GetString(), label.GetProperty("seatWidth").GetString()));
        // No item has id -1, so the label endpoint answers 404.
        Assert.Equal(404, await Error(await admin.GetAsync("/api/Stock/GetStockItrm?id=-1")));

        // Both rows carry a stale productCode "old"; they differ only in ablNo, which is set on
        // the first and null on the second.
        var print = await Post(admin, "/api/Stock/GetPrintList", new[]
        {
            new { id = s.id, productId = p.Id, propertyNo = s.propertyNo, productCode = "old", ablNo = "AB123" },
            new { id = s.id, productId = p.Id, propertyNo = s.propertyNo, productCode = "old", ablNo = (string)null },
        });
        // The reply replaces the posted code with the product's current code.
        Assert.Equal(p.ProductCode, print[0].GetProperty("productCode").GetString());
        // The scan link ends with the scan path and the property number as its query value.
        Assert.EndsWith("stock/_scan?stock=" + s.propertyNo, print[0].GetProperty("scanUrl").GetString());
        Assert.True(print[0].GetProperty("barCode").GetBytesFromBase64().Length > 0);
        // With ablNo null, barCode comes back null, while the QR code on the next line is still
        // made.
        Assert.Equal(JsonValueKind.Null, print[1].GetProperty("barCode").ValueKind);
        Assert.True(print[1].GetProperty("qrCode").GetBytesFromBase64().Length > 0);
    }
}
