/*
 * Covers stock repair records and rent-to-sale through the back-office API. Repairs are created
 * per stock item and checked for listing order, status label, cost totals and the counts shown in
 * the stock list. Sales are checked for the form they fill and the status they give the stock and
 * its history. The last test writes a rented order straight into the database and checks that it
 * closes only once all of its rented items are sold.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using ZendeVio.Core.Entities;
using static ZendeVio.Tests.Admin.Catalogue;

namespace ZendeVio.Tests.Admin;

/// <summary> Stock repairs and rent-to-sale. </summary>
public class RepairTests : IClassFixture<AdminFactory>
{
    private readonly AdminFactory _admin;
    public RepairTests(AdminFactory admin) => _admin = admin;

    [Fact]
    public async Task RepairsAreKeptPerStockAndAddUpToItsCost()
    {
        var admin = await _admin.SignedIn();
        var p = await NewProduct(admin, await NewCategory(admin), await NewFreightType(admin));
        var (stock, other) = ((await NewStocks(admin, p.Id, 1))[0], (await NewStocks(admin, p.Id, 1))[0]);
        // Builds a repair payload: id 0 creates and a real id updates, and daysAgo sets the repair
        // date relative to today.
        object Repair(long id, long stockId, int daysAgo, int cost, short status = 100) =>
            new { id, stockId, repaireDate = DateTime.Today.AddDays(-daysAgo), items = "wheel", staff = "Lee", enStatus = status, cost, memo = "m" };
        await Post(admin, "/api/StockRepairing/Create", Repair(0, stock.id, 5, 300));
        await Post(admin, "/api/StockRepairing/Create", Repair(0, stock.id, 1, 200, 200));
        // The 999 repair belongs to another stock item and must not appear in the first item's
        // list or totals.
        await Post(admin, "/api/StockRepairing/Create", Repair(0, other.id, 1, 999));

        var page = await Get(admin, $"/api/StockRepairing/GetList?currentPage=1&pageSize=10&stockId={stock.id}");
        var rows = page.GetProperty("list").EnumerateArray().ToList();
        // Rows come newest repair date first, so the 200 repair from a day ago precedes the 300
        // repair from five days ago.
        Assert.Equal(new[] { 200, 300 }, rows.Select(r => r.GetProperty("cost").GetInt32()));
        // The expected label belongs to the status 200 given to the newer repair.
        Assert.Equal("一級", rows[0].GetProperty("statusString").GetString());
        // The total cost is 300 + 200 = 500; the other item's 999 is excluded.
        Assert.Equal(500, (await Get(admin, $"/api/StockRepairing/GetTotalCost?stockId={stock.id}")).GetInt32());
        // Searching the stock list by property number brings up this item with its repair count
        // and cost summed the same way.
        var listed = (await Post(admin, "/api/Stock/GetStockList", new { productId = p.Id, keyword = stock.propertyNo, currentPage = 1, pageSize = 10 })).GetProperty("list")[0];
        Assert.Equal((2, 500), (listed.GetProperty("repairingCount").GetInt32(), listed.GetProperty("repairingCost").GetInt32()));

        var id = rows[1].GetProperty("id").GetInt64();
        // rows[1] is the older 300 repair; it becomes 350 with status 9999, and the read-back
        // shows both stored as given.
        await Patch(admin, "/api/StockRepairing/Update", Repair(id, stock.id, 5, 350, 9999));
        var item = await Get(admin, $"/api/StockRepairing/Get?id={id}");
        Assert.Equal((350, 9999), (item.GetProperty("cost").GetInt32(), item.GetProperty("enStatus").GetInt32()));
        // Removing the 200 repair leaves a total of 350; a stock id with no repairs totals 0, and
        // the removed id reads as 404.
        await Delete(admin, $"/api/StockRepairing/Delete?id={rows[0].GetProperty("id").GetInt64()}");
        Assert.Equal(350, (await Get(admin, $"/api/StockRepairing/GetTotalCost?stockId={stock.id}")).GetInt32());
        Assert.Equal(0, (await Get(admin, "/api/StockRepairing/GetTotalCost?stockId=-1")).GetInt32());
        Assert.Equal(404, await Error(await admin.GetAsync($"/api/StockRepairing/Get?id={rows[0].GetProperty("id").GetInt64()}")));
        Assert.Equal(404, await Error(await admin.PatchAsJsonAsync("/api/StockRepairing/Update", Repair(-1, stock.id, 1, 1))));
    }

    /// <summary>
    /// Builds a rent-to-sale payload with fixed buyer, payment and invoice fields; id 0 creates and
    /// an existing id updates.
    /// </summary>
    private static object Sale(long id, Catalogue.Product p, long stockId, int amount) => new
    {
        id, productId = p.Id, stockId, enPayMethod = 100, enPaymentStatus = 200, paymentDatetime = DateTime.Today, amount, enInvoiceType = 100,
        invoiceTaxNo = "", invoiceTitle = "", enBillType = 100, receiver = "Buyer", mobile = "0911222333", zipCode = "100", county = "臺北市",
        city = "中正區", address = "Rd 1", mobileBarcode = "", memo = "sold",
    };

    [Fact]
    public async Task RentToSaleRecordsTheSaleAndMovesTheStockToSold()
    {
        var admin = await _admin.SignedIn();
        var p = await NewProduct(admin, await NewCategory(admin), await NewFreightType(admin));
        var stock = (await NewStocks(admin, p.Id, 1))[0];

        // Before any sale, the form for a stock item carries the item's name and property number,
        // with an empty form whose id is 0.
        var blank = await Get(admin, $"/api/RentToSale/Get?stockId={stock.id}");
        Assert.Equal((p.Name, stock.propertyNo), (blank.GetProperty("stock").GetProperty("name").GetString(), blank.GetProperty("stock").GetProperty("propertyNo").GetString()));
        Assert.Equal(0, blank.GetProperty("formColumns").GetProperty("id").GetInt64());

        await Post(admin, "/api/RentToSale/Create", Sale(0, p, stock.id, 8000));
        var form = (await Get(admin, $"/api/RentToSale/Get?stockId={stock.id}")).GetProperty("formColumns");
        Assert.Equal((8000, "Buyer"), (form.GetProperty("amount").GetInt32(), form.GetProperty("receiver").GetString()));
        // Creating the sale sets the stock status to 5150 and records that status as the newest
        // entry in the stock's history.
        Assert.Equal(5150, (await Get(admin, $"/api/Stock/Get?id={stock.id}")).GetProperty("status").GetInt32());
        var log = (await Get(admin, $"/api/Stock/GetHistory?currentPage=1&pageSize=10&stockId={stock.id}")).GetProperty("list")[0];
        Assert.Equal(5150, log.GetProperty("status").GetInt32());

        // The update reuses the id read back from the form; an unknown id gives 404.
        await Patch(admin, "/api/RentToSale/Update", Sale(form.GetProperty("id").GetInt64(), p, stock.id, 7500));
        Assert.Equal(7500, (await Get(admin, $"/api/RentToSale/Get?stockId={stock.id}")).GetProperty("formColumns").GetProperty("amount").GetInt32());
        Assert.Equal(404, await Error(await admin.PatchAsJsonAsync("/api/RentToSale/Update", Sale(-1, p, stock.id, 1))));
    }

    [Fact]
    public async Task SellingTheLastRentedItemOfAnOrderClosesIt()
    {
        var admin = await _admin.SignedIn();
        var (cat, type) = (await NewCategory(admin), await NewFreightType(admin));
        var (a, b) = (await NewProduct(admin, cat, type), await NewProduct(admin, cat, type));
        foreach (var p in new[] { a, b })
            await Patch(admin, "/api/ProductMain/Update", new { id = p.Id, enProductType = 100, categoryId = cat, name = p.Name, productCode = p.ProductCode, freightTypeId = type, enRecovery = 1, status = 1 });
        // The order, its details and their stock links are written straight into the database, and
        // only the sales go through the API.
        var (_, store, staff) = await TestData.NewShop();
        var order = await TestData.Add(new OrderMain
        {
            OrderNum = TestData.Unique("R"), EN_Type = 100, UserId = staff.Id, TenantName = "T", TenantMobile = "0911000000", EN_RentedFor = 200,
            EN_PayMethod = 500, EN_ShippingMethod = 9000, EN_ShipPlace = 200, EN_BillType = 100, EN_InvoiceType = 100, EN_Status = 700,
            EN_PaymentStatus = 300, EN_Source = 200, OwnerStoreId = store.Id,
        });
        var stocks = new List<Stock>();
        var details = new List<OrderDetail>();
        foreach (var p in new[] { a, b })
        {
            var detail = await TestData.Add(new OrderDetail
            {
                OrderId = order.Id, ProductId = p.Id, ProductName = p.Name, ProductCode = p.ProductCode, FreightTypeId = type, EN_PeriodType = 200, Qty = 1,
                ParentProductId = -1, ParentOrderDetailId = -1, EN_ShipPlace = 200, EN_BuyType = 100, EN_Status = 700,
            });
            var stock = (await TestData.NewStocks(p.Id, 1, 400, store.Id))[0];
            (stock.OrderMainId, stock.OrderDetailId) = (order.Id, detail.Id);
            // Each stock item is tied to its order and detail in a fresh context, and an
            // OrderDetailStock row links them as well.
            using (var db = TestDb.Context())
                await new ZendeVio.Infrastructure.Data.Repositories.EFRepository<Stock>(db).UpdateRangeAsync(new[] { stock }, 1);
            await TestData.Add(new OrderDetailStock { OrderDetailId = detail.Id, StockId = stock.Id, RefOrderMainId = order.Id });
            (stocks, details) = (stocks.Append(stock).ToList(), details.Append(detail).ToList());
        }
        // Reads the statuses through a new context each time, so the values written by the API
        // calls are seen rather than cached entities.
        async Task<(int order, string details)> States()
        {
            using var db = TestDb.Context();
            return (db.Set<OrderMain>().Single(o => o.Id == order.Id).EN_Status,
                string.Join(",", details.Select(d => db.Set<OrderDetail>().Single(x => x.Id == d.Id).EN_Status)));
        }

        await Post(admin, "/api/RentToSale/Create", Sale(0, a, stocks[0].Id, 5000));
        // Selling a's item sets its detail to 9999, while the order stays 700 with b's detail
        // still at 700.
        Assert.Equal((700, "9999,700"), await States());
        await Post(admin, "/api/RentToSale/Create", Sale(0, b, stocks[1].Id, 5000));
        // Once b's item is sold too, both details read 9999 and the order moves to 800.
        Assert.Equal((800, "9999,9999"), await States());
    }
}
