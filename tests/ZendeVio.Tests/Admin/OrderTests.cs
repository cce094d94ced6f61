/*
 * Covers back-office handling of rental orders placed on the storefront and of sale orders with
 * their packing. AdminOrders places an order through the storefront WebFactory, then reads orders,
 * live lines and packings from the test database with a new context on each call. The test classes
 * take both factories as class fixtures and sign in as the seeded account. They step orders
 * through Order and PackingSaleOrder endpoints and check statuses in the database after each step.
 * Some steps write rows through TestData or EFRepository first, such as a linked stock, a contract
 * or a shipped or received packing. Refusals are compared by the code ErrorCode reads from the
 * answer.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Xunit;
using ZendeVio.Core.Entities;
using ZendeVio.Infrastructure.Data.Repositories;
using ZendeVio.Tests.Web;
using static ZendeVio.Tests.Web.OrderFlow;

namespace ZendeVio.Tests.Admin;

/// <summary> Orders placed on the storefront, then taken up by the back-office order jobs. </summary>
public static class AdminOrders
{
    /// <summary>
    /// Any 2xx status passes here, unlike Catalogue.Ok, which demands exactly 200. An empty body
    /// gives null, so callers that expect a body dereference the result with !.
    /// </summary>
    public static async Task<JsonNode> Ok(HttpResponseMessage r)
    {
        var body = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, $"{r.RequestMessage?.RequestUri}: {(int)r.StatusCode} {body}");
        return body.Length == 0 ? null : JsonNode.Parse(body);
    }

    /// <summary>
    /// These wrappers send the call and pass the answer through Ok, so a failed status stops the
    /// test with the URL, status and body.
    /// </summary>
    public static async Task<JsonNode> Get(HttpClient c, string url) => await Ok(await c.GetAsync(url));
    public static async Task<JsonNode> Post(HttpClient c, string url, object body) => await Ok(await c.PostAsJsonAsync(url, body));
    public static async Task<JsonNode> Patch(HttpClient c, string url, object body) => await Ok(await c.PatchAsJsonAsync(url, body));

    /// <summary> A customer's order of one rentable product with stocks, home delivery to a fresh zip (freight 500). </summary>
    public static async Task<(long id, string num, long productId, string zip)> WebOrder(WebFactory web)
    {
        // Drops the freight type id for tests that do not add further lines of the same type.
        var (id, num, productId, zip, _) = await WebOrderWithFreight(web);
        return (id, num, productId, zip);
    }

    public static async Task<(long id, string num, long productId, string zip, long freightTypeId)> WebOrderWithFreight(WebFactory web)
    {
        // Makes a product with two stocks and a zip whose freight is 500, then has a new customer
        // order it. The id and order number come from the JSON that PlaceOrder returns.
        var (productId, zip, ft) = await NewRentable(stocks: 2, freightage: 500);
        var (customer, _) = await web.NewCustomer();
        var order = await PlaceOrder(customer, productId, zip);
        return (order["id"]!.GetValue<long>(), order["orderNum"]!.GetValue<string>(), productId, zip, ft);
    }

    /// <summary> Another published product of the freight type with count warehouse stocks, made through the back-office (Catalogue). </summary>
    public static async Task<long> NewProduct(HttpClient admin, long freightTypeId, int stocks = 2)
    {
        // Each product gets a category of its own and the Catalogue defaults: 1000 monthly rent,
        // 300 weekly rent and status 1.
        var product = await Catalogue.NewProduct(admin, await Catalogue.NewCategory(admin), freightTypeId);
        // The units use NewStocks' default status of 100, so the product can be rented and shipped
        // in these tests.
        await Catalogue.NewStocks(admin, product.Id, stocks);
        return product.Id;
    }

    /// <summary> An order line body for CreateDetail, UpdateDetail(Date) and AppendDetail: a month's rent from start. </summary>
    public static object Line(long orderId, long productId, DateTime start, int unitPrice = 900, int qty = 1, long id = 0) => new
    {
        id, orderId, productId, enPeriodType = 200, unitPrice, qty, startDate = start, endDate = start.AddMonths(1).AddDays(-1),
    };

    /// <summary>
    /// Awaits the call and returns ErrorCode's reading of the answer, so a refusal is asserted in
    /// one line, such as 404 for an unknown id.
    /// </summary>
    public static async Task<int> Refused(Task<HttpResponseMessage> call) => await ErrorCode(await call);

    /// <summary>
    /// Does not filter on DeleteDatetime, so it still returns a deleted order. It fails only if the
    /// row is gone.
    /// </summary>
    public static async Task<OrderMain> Main(long id)
    {
        using var db = TestDb.Context();
        return await db.OrderMain.SingleAsync(o => o.Id == id);
    }

    /// <summary>
    /// Only live lines are returned, ordered by id, so the storefront line comes before any added
    /// later. Soft-deleted lines drop out, and the delete tests rely on that.
    /// </summary>
    public static async Task<List<OrderDetail>> Lines(long id)
    {
        using var db = TestDb.Context();
        return await db.OrderDetail.Where(o => o.OrderId == id && o.DeleteDatetime == null).OrderBy(o => o.Id).ToListAsync();
    }

    /// <summary> The live rental packings of an order. </summary>
    public static async Task<List<PackingMain>> Packings(long orderId)
    {
        // Only live packings of type 100 are counted. A paused or deleted order must therefore
        // leave none of them.
        using var db = TestDb.Context();
        return await db.PackingMain.Where(p => p.OrderMainId == orderId && p.EN_Type == 100 && p.DeleteDatetime == null).OrderBy(p => p.Id).ToListAsync();
    }

    /// <summary>
    /// Reads only the page that was asked for, so the pageSize must cover every row the test looks
    /// for.
    /// </summary>
    public static async Task<List<long>> Ids(HttpClient admin, string url, object query) =>
        (await Post(admin, url, query))!["list"]!.AsArray().Select(o => o!["id"]!.GetValue<long>()).ToList();
}

/// <summary> Rental orders, inquiry and order lists, main data and state changes. </summary>
public class RentalOrderTests : IClassFixture<WebFactory>, IClassFixture<AdminFactory>
{
    /// <summary>
    /// The storefront and back-office hosts are separate fixtures. The tests rely on both using the
    /// same database, so an order placed through _web is found through _admin.
    /// </summary>
    private readonly WebFactory _web;
    private readonly AdminFactory _admin;
    public RentalOrderTests(WebFactory web, AdminFactory admin) { _web = web; _admin = admin; }

    [Fact]
    public async Task StorefrontOrderIsTakenFromInquiryToShipping()
    {
        // A new storefront order appears in the inquiry list but not in the order list, at status
        // 100 with the storefront's tenant name.
        var (id, num, productId, zip) = await AdminOrders.WebOrder(_web);
        var admin = await _admin.SignedIn();
        var query = new { keyword = num, currentPage = 1, pageSize = 10 };

        Assert.Contains(id, await AdminOrders.Ids(admin, "/api/Order/GetInquiryList", query));
        Assert.DoesNotContain(id, await AdminOrders.Ids(admin, "/api/Order/GetList", query));
        var main = await AdminOrders.Get(admin, $"/api/Order/GetMain?id={id}");
        Assert.Equal((num, "Tenant", 100), (main["orderNum"]!.GetValue<string>(), main["tenantName"]!.GetValue<string>(), main["enStatus"]!.GetValue<int>()));

        // TransToOrder moves the order into GetList at status 200 and puts every live line at 200
        // as well.
        await AdminOrders.Patch(admin, $"/api/Order/TransToOrder?id={id}", new { });
        var item = (await AdminOrders.Post(admin, "/api/Order/GetList", query))!["list"]!.AsArray().Single()!;
        Assert.Equal((id, 200), (item["id"]!.GetValue<long>(), item["enStatus"]!.GetValue<int>()));
        Assert.All(await AdminOrders.Lines(id), d => Assert.Equal(200, d.EN_Status));

        // The customer has paid: the main data is updated (new receiver, same zip) and the order waits for confirmation.
        await AdminOrders.Patch(admin, "/api/Order/Update", new
        {
            id, tenantName = "Tenant B", email = "b@example.test", tenantMobile = "0922333444", enShippingMethod = 200, enPayMethod = 100, enPaymentStatus = 300,
            delivery = new { receiver = "Receiver B", mobile = "0922333444", zipCode = zip, county = "臺北市", city = "中正區", address = "New Rd 5" },
            invoice = new { enInvoiceType = 100, enBillType = 200, receiver = "Receiver B", zipCode = zip, county = "臺北市", city = "中正區", address = "New Rd 5" },
            memo = "paid",
        });
        // Setting enPaymentStatus to 300 through Update moves the main status to 210 without any
        // separate transition call.
        var o = await AdminOrders.Main(id);
        Assert.Equal(("Tenant B", 300, 210), (o.TenantName, o.EN_PaymentStatus, o.EN_Status));
        main = await AdminOrders.Get(admin, $"/api/Order/GetMain?id={id}");
        // The changed delivery address is what GetFullOrderMain returns afterwards.
        Assert.Equal("New Rd 5", (await AdminOrders.Get(admin, $"/api/Order/GetFullOrderMain?id={id}"))!["delivery"]!["address"]!.GetValue<string>());
        // The zip is unchanged, so the single line keeps the 500 delivery freight of that zip.
        Assert.Equal(500m, (await AdminOrders.Lines(id)).Single().DeliveryFreightage);

        // TransToShip returns the packings it made. One line gives one packing, which holds a
        // single PackingDetail pointing at that line, while order and line move to 600.
        var packings = (await AdminOrders.Get(admin, $"/api/Order/TransToShip?id={id}"))!.AsArray();
        var packingId = packings.Single()!["id"]!.GetValue<long>();
        Assert.Equal(600, (await AdminOrders.Main(id)).EN_Status);
        var line = (await AdminOrders.Lines(id)).Single();
        Assert.Equal(600, line.EN_Status);
        using var db = TestDb.Context();
        Assert.Equal(line.Id, (await db.PackingDetail.SingleAsync(p => p.PackingId == packingId)).OrderDetailId);
    }
}

/// <summary>
/// Rules on rental order states: pause and restore, list filters, the packing split on shipping,
/// renewal, closing and delete.
/// </summary>
public class RentalOrderRuleTests : IClassFixture<WebFactory>, IClassFixture<AdminFactory>
{
    private readonly WebFactory _web;
    private readonly AdminFactory _admin;
    public RentalOrderRuleTests(WebFactory web, AdminFactory admin) { _web = web; _admin = admin; }

    [Fact]
    public async Task PauseReleasesStockAndPackingsRestoreAndInquiryMoveBack()
    {
        var (id, num, productId, _) = await AdminOrders.WebOrder(_web);
        var admin = await _admin.SignedIn();
        await AdminOrders.Patch(admin, $"/api/Order/TransToOrder?id={id}", new { });
        await AdminOrders.Get(admin, $"/api/Order/TransToShip?id={id}");
        // A stock picked for the line (as store pickup reserves it), through the program's repositories.
        var stock = (await TestData.NewStocks(productId, 1, status: 200)).Single();
        var line = (await AdminOrders.Lines(id)).Single();
        // Links the stock to the line as a picked unit, which is the state PauseOrder has to undo.
        await TestData.Add(new OrderDetailStock { OrderDetailId = line.Id, StockId = stock.Id });

        // PauseOrder sets order and lines to 500 and removes every live rental packing. It returns
        // the linked stock to status 100 at StoreId -1, writes a single stock log with that memo,
        // and soft-deletes the link.
        await AdminOrders.Get(admin, $"/api/Order/PauseOrder?id={id}");
        Assert.Equal(500, (await AdminOrders.Main(id)).EN_Status);
        Assert.All(await AdminOrders.Lines(id), d => Assert.Equal(500, d.EN_Status));
        Assert.Empty(await AdminOrders.Packings(id));
        using (var db = TestDb.Context())
        {
            var s = await db.Stock.SingleAsync(o => o.Id == stock.Id);
            Assert.Equal((100, -1L), (s.Status, s.StoreId));
            Assert.Equal("訂單管理-轉待通知訂單", (await db.StockLog.SingleAsync(l => l.StockId == stock.Id)).Memo);
            Assert.False(await db.OrderDetailStock.AnyAsync(o => o.OrderDetailId == line.Id && o.DeleteDatetime == null));
        }

        // Unpaid customer orders go back to 待付款, paid ones to 待出貨.
        await AdminOrders.Get(admin, $"/api/Order/RestoreOrder?id={id}");
        // The order is unpaid, so RestoreOrder takes it back to 200.
        Assert.Equal(200, (await AdminOrders.Main(id)).EN_Status);
        Assert.All(await AdminOrders.Lines(id), d => Assert.Equal(200, d.EN_Status));
        // SetState puts the order back at 500 with payment status 300, so the second restore takes
        // the paid path and lands on 300.
        await SetState(id, 500, 500, paymentStatus: 300);
        await AdminOrders.Get(admin, $"/api/Order/RestoreOrder?id={id}");
        Assert.Equal(300, (await AdminOrders.Main(id)).EN_Status);

        // TransToInquiry sets order and lines back to 100, and the order shows in the inquiry list
        // again.
        await AdminOrders.Get(admin, $"/api/Order/TransToInquiry?id={id}");
        Assert.Equal(100, (await AdminOrders.Main(id)).EN_Status);
        Assert.All(await AdminOrders.Lines(id), d => Assert.Equal(100, d.EN_Status));
        Assert.Contains(id, await AdminOrders.Ids(admin, "/api/Order/GetInquiryList", new { keyword = num, currentPage = 1, pageSize = 10 }));
    }

    [Fact]
    public async Task ListsFilterByMarketStoreAndPropertyNumber()
    {
        // A store's staff member places the order, so the market and store filters below can find
        // it by that store.
        var (productId, zip, _) = await NewRentable(stocks: 2);
        var (staff, store, _) = await NewStaff(_web);
        var id = (await PlaceOrder(staff, productId, zip))["id"]!.GetValue<long>();
        var other = await TestData.NewMarket();
        // A status-400 stock linked to the line is what the propertyNo filter matches on.
        var stock = (await TestData.NewStocks(productId, 1, status: 400)).Single();
        await TestData.Add(new OrderDetailStock { OrderDetailId = (await AdminOrders.Lines(id)).Single().Id, StockId = stock.Id });
        var admin = await _admin.SignedIn();

        // Filters combine, so store plus propertyNo still finds the order. Another market or an
        // unknown property number gives an empty list.
        Assert.Contains(id, await AdminOrders.Ids(admin, "/api/Order/GetList", new { marketId = store.MarketId, currentPage = 1, pageSize = 50 }));
        Assert.Contains(id, await AdminOrders.Ids(admin, "/api/Order/GetList", new { storeId = store.Id, propertyNo = stock.PropertyNo, currentPage = 1, pageSize = 50 }));
        Assert.Empty(await AdminOrders.Ids(admin, "/api/Order/GetList", new { marketId = other.Id, currentPage = 1, pageSize = 50 }));
        Assert.Empty(await AdminOrders.Ids(admin, "/api/Order/GetList", new { propertyNo = TestData.Unique("none"), currentPage = 1, pageSize = 50 }));
        // Once back in the inquiry list, the order is found there by the same store filter.
        await AdminOrders.Get(admin, $"/api/Order/TransToInquiry?id={id}");
        Assert.Contains(id, await AdminOrders.Ids(admin, "/api/Order/GetInquiryList", new { storeId = store.Id, currentPage = 1, pageSize = 50 }));
    }

    [Fact]
    public async Task ShippingMakesOnePackingPerDayWithBedsApart()
    {
        var (id, _, _, _, ft) = await AdminOrders.WebOrderWithFreight(_web);
        var admin = await _admin.SignedIn();
        // The bed product starts on the same day as the original line, and the walker five days
        // later. The two share the order's freight type except for the bed.
        var bed = await AdminOrders.NewProduct(admin, await TestData.BedFreightTypeId());
        var walker = await AdminOrders.NewProduct(admin, ft);
        var start = (await AdminOrders.Lines(id)).Single().StartDate!.Value;
        await AdminOrders.Post(admin, "/api/Order/CreateDetail", AdminOrders.Line(id, bed, start));
        await AdminOrders.Post(admin, "/api/Order/CreateDetail", AdminOrders.Line(id, walker, start.AddDays(5)));

        var packings = (await AdminOrders.Get(admin, $"/api/Order/TransToShip?id={id}"))!.AsArray()
            .Select(p => (date: p!["scheduleDate"]!.GetValue<DateTime>(), bed: p["isCarryBed"]!.GetValue<int>(), id: p["id"]!.GetValue<long>())).ToList();
        // Same-day lines split by isCarryBed: the original line gets (start, 0), the bed (start,
        // 1) and the walker (start + 5 days, 0). One day can therefore have two packings.
        Assert.Equal(new[] { (start, 0), (start, 1), (start.AddDays(5), 0) }, packings.Select(p => (p.date, p.bed)));
        using var db = TestDb.Context();
        // Joins each packing detail to its line to show which product rides in which packing.
        var lineOfPacking = await db.PackingDetail.Where(d => packings.Select(p => p.id).Contains(d.PackingId))
            .Join(db.OrderDetail, d => d.OrderDetailId, o => o.Id, (d, o) => new { d.PackingId, o.ProductId }).ToListAsync();
        Assert.Equal(bed, lineOfPacking.Single(x => x.PackingId == packings[1].id).ProductId);
        Assert.Equal(walker, lineOfPacking.Single(x => x.PackingId == packings[2].id).ProductId);
        Assert.All(await AdminOrders.Lines(id), d => Assert.Equal(600, d.EN_Status));

        // Once every packing is received, an update keeps only its memo.
        var repo = new EFRepository<PackingMain>(db);
        // Every packing of the order, deleted or not, is marked received directly in the database
        // before the update.
        foreach (var p in await repo.Where(p => p.OrderMainId == id).ToListAsync())
        {
            p.ReceivedDate = DateTime.Today;
            await repo.UpdateAsync(p, 1);
        }
        // With every packing received, Update keeps only the memo. Tenant name, shipping method
        // and payment status stay at Tenant, 200 and 100.
        await AdminOrders.Patch(admin, "/api/Order/Update", new { id, tenantName = "Changed", enShippingMethod = 100, enPaymentStatus = 300, memo = "received" });
        var o = await AdminOrders.Main(id);
        Assert.Equal(("Tenant", 200, 100, "received"), (o.TenantName, o.EN_ShippingMethod, o.EN_PaymentStatus, o.Memo));
    }

    [Fact]
    public async Task RenewingPutsTheOrderInUseAndRetiresTheRenewedLine()
    {
        var (first, _, _, _) = await AdminOrders.WebOrder(_web);
        var (renewal, _, _, _) = await AdminOrders.WebOrder(_web);
        var original = (await AdminOrders.Lines(first)).Single();
        using (var db = TestDb.Context())
        {
            // Points the renewal's line at the first order's line through OriginalId. The status
            // of that first line is what the assertions below check.
            var repo = new EFRepository<OrderDetail>(db);
            var line = await repo.FirstOrDefaultAsync(d => d.OrderId == renewal);
            line.OriginalId = original.Id;
            await repo.UpdateAsync(line, 1);
        }
        var admin = await _admin.SignedIn();
        // TransToRenew sets the renewal's main and line to 700, and the line it points at moves to
        // 800.
        await AdminOrders.Get(admin, $"/api/Order/TransToRenew?id={renewal}");
        Assert.Equal(700, (await AdminOrders.Main(renewal)).EN_Status);
        Assert.Equal(700, (await AdminOrders.Lines(renewal)).Single().EN_Status);
        Assert.Equal(800, (await AdminOrders.Lines(first)).Single().EN_Status);
    }

    [Fact]
    public async Task ClosingIsRefusedWhileLinesRunUnpaidOrWithoutContract()
    {
        var (id, _, _, _) = await AdminOrders.WebOrder(_web);
        var admin = await _admin.SignedIn();
        // A new order is refused with 851. The refusal persists after pausing and after the paid
        // state, until a contract row exists.
        Assert.Equal(851, await AdminOrders.Refused(admin.GetAsync($"/api/Order/ClosedOrder?id={id}")));
        await AdminOrders.Get(admin, $"/api/Order/PauseOrder?id={id}");
        Assert.Equal(851, await AdminOrders.Refused(admin.GetAsync($"/api/Order/ClosedOrder?id={id}")));
        await SetState(id, 500, 500, paymentStatus: 300);
        Assert.Equal(851, await AdminOrders.Refused(admin.GetAsync($"/api/Order/ClosedOrder?id={id}")));
        // Only after a contract row is added does ClosedOrder succeed, after which the main status
        // reads 500.
        await TestData.Add(new OrderContract { OrderId = id, ImgSrc = "/upload/c.pdf" });
        await AdminOrders.Get(admin, $"/api/Order/ClosedOrder?id={id}");
        Assert.Equal(500, (await AdminOrders.Main(id)).EN_Status);
    }

    [Fact]
    public async Task DeleteRemovesOrderPackingsAddressesAndLinesAndUnknownIdsAre404()
    {
        var (id, _, _, _) = await AdminOrders.WebOrder(_web);
        var admin = await _admin.SignedIn();
        // Shipping first gives the delete one live packing to remove.
        await AdminOrders.Get(admin, $"/api/Order/TransToShip?id={id}");
        Assert.Single(await AdminOrders.Packings(id));
        // Delete removes the packings, the live lines and the live addresses. After that every
        // call on the id answers 404, including GetMain and a second Delete.
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/Order/Delete?id={id}")).StatusCode);
        Assert.Empty(await AdminOrders.Packings(id));
        Assert.Empty(await AdminOrders.Lines(id));
        using (var db = TestDb.Context())
            Assert.False(await db.OrderAddress.AnyAsync(a => a.OrderId == id && a.DeleteDatetime == null));
        Assert.Equal(404, await AdminOrders.Refused(admin.GetAsync($"/api/Order/GetMain?id={id}")));
        Assert.Equal(404, await AdminOrders.Refused(admin.DeleteAsync($"/api/Order/Delete?id={id}")));
        foreach (var url in new[] { "TransToInquiry", "TransToShip", "TransToRenew", "PauseOrder", "RestoreOrder", "ClosedOrder" })
            Assert.Equal(404, await AdminOrders.Refused(admin.GetAsync($"/api/Order/{url}?id={id}")));
        // TransToOrder is a PATCH, sent here with no body.
        Assert.Equal(404, await AdminOrders.Refused(admin.PatchAsync($"/api/Order/TransToOrder?id={id}", null)));
    }
}

/// <summary> Order lines, receipts and contracts, payment records, other charges, print, append and freight. </summary>
public class OrderLineTests : IClassFixture<WebFactory>, IClassFixture<AdminFactory>
{
    private readonly WebFactory _web;
    private readonly AdminFactory _admin;
    public OrderLineTests(WebFactory web, AdminFactory admin) { _web = web; _admin = admin; }

    [Fact]
    public async Task LinesAreAddedChangedAndRemovedWithTheirFreight()
    {
        var (id, _, productId, _, ft) = await AdminOrders.WebOrderWithFreight(_web);
        var admin = await _admin.SignedIn();
        var first = (await AdminOrders.Lines(id)).Single();
        // GetDetail returns the product id and product name stored on the line.
        var detail = await AdminOrders.Get(admin, $"/api/Order/GetDetail?id={first.Id}");
        Assert.Equal((productId, first.ProductName), (detail!["productId"]!.GetValue<long>(), detail["productName"]!.GetValue<string>()));

        var other = await AdminOrders.NewProduct(admin, ft);
        var start = DateTime.Today.AddDays(10);
        // Line's defaults are unitPrice 900, qty 1 and a month's rent. A start on the 10th ends on
        // the 9th of the next month. The added line gets its own 500 delivery freight.
        await AdminOrders.Post(admin, "/api/Order/CreateDetail", AdminOrders.Line(id, other, start));
        var added = (await AdminOrders.Lines(id)).Single(d => d.ProductId == other);
        Assert.Equal((900, 1, 500m), (added.UnitPrice, added.Qty, added.DeliveryFreightage));
        // Adding the same product again on the same start date is refused with 707.
        Assert.Equal(707, await AdminOrders.Refused(admin.PostAsJsonAsync("/api/Order/CreateDetail", AdminOrders.Line(id, other, start))));

        // UpdateDetailDate moves the start by seven days, then UpdateDetail changes price and
        // quantity to 950 and 2. Both changes are read back together.
        await AdminOrders.Patch(admin, "/api/Order/UpdateDetailDate", AdminOrders.Line(id, other, start.AddDays(7), id: added.Id));
        await AdminOrders.Patch(admin, "/api/Order/UpdateDetail", AdminOrders.Line(id, other, start.AddDays(7), unitPrice: 950, qty: 2, id: added.Id));
        added = (await AdminOrders.Lines(id)).Single(d => d.ProductId == other);
        Assert.Equal((start.AddDays(7), 950, 2), (added.StartDate, added.UnitPrice, added.Qty));

        // DeleteDetail leaves only the storefront line. After that, a second delete and a
        // GetDetail on the id both answer 404.
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/Order/DeleteDetail?id={added.Id}")).StatusCode);
        Assert.Equal(first.Id, (await AdminOrders.Lines(id)).Single().Id);
        Assert.Equal(404, await AdminOrders.Refused(admin.DeleteAsync($"/api/Order/DeleteDetail?id={added.Id}")));
        Assert.Equal(404, await AdminOrders.Refused(admin.GetAsync($"/api/Order/GetDetail?id={added.Id}")));
    }

    [Fact]
    public async Task RelatedItemsFollowTheirLineOntoThePackingAndOut()
    {
        var (id, _, productId, _, ft) = await AdminOrders.WebOrderWithFreight(_web);
        var admin = await _admin.SignedIn();
        var gift = await AdminOrders.NewProduct(admin, ft);
        // Relation type 100 adds the new product as the main product's related item, and UpdateQty
        // sets its bundleQty to 2.
        await AdminOrders.Post(admin, "/api/ProductRelation/AddProduct", new { productId, enRelationType = 100, list = new[] { gift } });
        await AdminOrders.Patch(admin, "/api/ProductRelation/UpdateQty", new { productId, enRelationType = 100, list = new[] { new { id = gift, bundleQty = 2 } } });
        var line = (await AdminOrders.Lines(id)).Single();
        // GetDetail of the line lists that related product under ltRelationsGifts.
        var gifts = (await AdminOrders.Get(admin, $"/api/Order/GetDetail?id={line.Id}"))!["ltRelationsGifts"]!.AsArray();
        Assert.Equal(gift, gifts.Single()!["productId"]!.GetValue<long>());

        // Sending those items back with UpdateDetail makes a sub-line. It carries the gift
        // product, qty 2 from bundleQty, EN_BuyType 200, and the parent line's id and product.
        await AdminOrders.Patch(admin, "/api/Order/UpdateDetail", new
        {
            id = line.Id, productId, enPeriodType = 200, unitPrice = 1000, qty = 1, startDate = line.StartDate, endDate = line.EndDate, ltRelationsGifts = gifts,
        });
        var sub = (await AdminOrders.Lines(id)).Single(d => d.ParentProductId == productId);
        Assert.Equal((gift, 2, 200, line.Id), (sub.ProductId, sub.Qty, sub.EN_BuyType, sub.ParentOrderDetailId));
        // Shipping puts both the parent line and its sub-line on the one packing, compared sorted
        // by line id.
        var packing = (await AdminOrders.Get(admin, $"/api/Order/TransToShip?id={id}"))!.AsArray().Single()!["id"]!.GetValue<long>();
        using (var db = TestDb.Context())
            Assert.Equal(new[] { line.Id, sub.Id }, await db.PackingDetail.Where(d => d.PackingId == packing).Select(d => d.OrderDetailId).OrderBy(x => x).ToListAsync());
        // Deleting the parent line removes its sub-line too, leaving no live lines.
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/Order/DeleteDetail?id={line.Id}")).StatusCode);
        Assert.Empty(await AdminOrders.Lines(id));
    }

    [Fact]
    public async Task ChangingALinesProductDropsTheOldProductsRelatedItems()
    {
        var (id, _, productId, _, ft) = await AdminOrders.WebOrderWithFreight(_web);
        var admin = await _admin.SignedIn();
        var gift = await AdminOrders.NewProduct(admin, ft);
        await AdminOrders.Post(admin, "/api/ProductRelation/AddProduct", new { productId, enRelationType = 100, list = new[] { gift } });
        var line = (await AdminOrders.Lines(id)).Single();
        var gifts = (await AdminOrders.Get(admin, $"/api/Order/GetDetail?id={line.Id}"))!["ltRelationsGifts"]!.AsArray();
        await AdminOrders.Patch(admin, "/api/Order/UpdateDetail", new
        {
            id = line.Id, productId, enPeriodType = 200, unitPrice = 1000, qty = 1, startDate = line.StartDate, endDate = line.EndDate, ltRelationsGifts = gifts,
        });
        // Exactly one sub-line hangs from the product before the switch.
        Assert.Single(await AdminOrders.Lines(id), d => d.ParentProductId == productId);

        // Switching the line to another product takes the old product's gift off the order with it.
        var other = await AdminOrders.NewProduct(admin, ft);
        // Line sends no ltRelationsGifts, and changing the product removes the old product's
        // sub-line. The line then holds only the new product.
        await AdminOrders.Patch(admin, "/api/Order/UpdateDetail", AdminOrders.Line(id, other, line.StartDate!.Value, id: line.Id));
        var lines = await AdminOrders.Lines(id);
        Assert.DoesNotContain(lines, d => d.ParentProductId == productId);
        Assert.Equal(other, lines.Single().ProductId);
    }

    /// <summary>
    /// Sends orderId, type and the file as multipart form fields with the given content type. The
    /// answer's text is the stored path, which later calls fetch and compare.
    /// </summary>
    private static async Task<string> Upload(HttpClient admin, long orderId, string type, string name, string contentType, byte[] bytes)
    {
        var form = new MultipartFormDataContent { { new StringContent(orderId.ToString()), "orderId" }, { new StringContent(type), "type" } };
        var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
        form.Add(file, "file", name);
        var r = await admin.PostAsync("/api/Order/UploadImage", form);
        var path = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, path);
        return path;
    }

    [Fact]
    public async Task ReceiptsAndContractsAreUploadedListedAndDeleted()
    {
        var (id, num, _, _) = await AdminOrders.WebOrder(_web);
        var admin = await _admin.SignedIn();
        // A minimal PDF body whose bytes are later compared with what the stored path serves.
        var pdf = "%PDF-1.4\n%%EOF\n"u8.ToArray();
        // Bytes sent as the image/png receipt.
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==");
        var contract = await Upload(admin, id, "contract", "contract.pdf", "application/pdf", pdf);
        var receipt = await Upload(admin, id, "receipt", "receipt.png", "image/png", png);
        // The contract keeps a .pdf path and serves back exactly the uploaded bytes, and the
        // receipt path answers 200.
        Assert.EndsWith(".pdf", contract);
        Assert.Equal(pdf, await admin.GetByteArrayAsync(contract));
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync(receipt)).StatusCode);

        var contracts = (await AdminOrders.Get(admin, $"/api/Order/GetContractList?orderId={id}"))!.AsArray();
        var receipts = (await AdminOrders.Get(admin, $"/api/Order/GetReceiptList?orderId={id}"))!.AsArray();
        // Each list holds the one uploaded row, and its imgSrc equals the path the upload
        // returned.
        Assert.Equal(contract, contracts.Single()!["imgSrc"]!.GetValue<string>());
        Assert.Equal(receipt, receipts.Single()!["imgSrc"]!.GetValue<string>());
        // TransToOrder makes the order appear in GetList, whose items carry the contract and
        // receipt paths.
        await AdminOrders.Patch(admin, $"/api/Order/TransToOrder?id={id}", new { });
        var item = (await AdminOrders.Post(admin, "/api/Order/GetList", new { keyword = num, currentPage = 1, pageSize = 10 }))!["list"]![0]!;
        Assert.Equal((contract, receipt), (item["contracts"]![0]!.GetValue<string>(), item["receipts"]![0]!.GetValue<string>()));

        var contractId = contracts.Single()!["id"]!.GetValue<long>();
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/Order/DeleteContract?id={contractId}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/Order/DeleteReceipt?id={receipts.Single()!["id"]}")).StatusCode);
        Assert.Empty((await AdminOrders.Get(admin, $"/api/Order/GetContractList?orderId={id}"))!.AsArray());
        Assert.Empty((await AdminOrders.Get(admin, $"/api/Order/GetReceiptList?orderId={id}"))!.AsArray());
        // A second delete of the contract answers 404. Listing or uploading for order id -5 also
        // answers 404.
        Assert.Equal(404, await AdminOrders.Refused(admin.DeleteAsync($"/api/Order/DeleteContract?id={contractId}")));
        Assert.Equal(404, await AdminOrders.Refused(admin.GetAsync("/api/Order/GetReceiptList?orderId=-5")));
        Assert.Equal(404, await AdminOrders.Refused(admin.PostAsync("/api/Order/UploadImage", new MultipartFormDataContent { { new StringContent("-5"), "orderId" }, { new StringContent("contract"), "type" }, { new ByteArrayContent(pdf) { Headers = { ContentType = new("application/pdf") } }, "file", "c.pdf" } })));
    }

    [Fact]
    public async Task PaymentRecordsAndOtherChargesAreKept()
    {
        var (id, _, _, zip) = await AdminOrders.WebOrder(_web);
        var admin = await _admin.SignedIn();
        // The record's id is read from the list, since the test takes no id from
        // CreatePaymentRecord's answer.
        await AdminOrders.Post(admin, "/api/Order/CreatePaymentRecord", new { orderId = id, paymentAmount = 1500, paymentDate = DateTime.Today, invoiceAmount = 1500, invoiceNum = "AB12345678" });
        var recordId = (await AdminOrders.Get(admin, $"/api/Order/GetPaymentRecordList?orderId={id}"))!.AsArray().Single()!["id"]!.GetValue<long>();
        await AdminOrders.Patch(admin, "/api/Order/UpdatePaymentRecord", new { id = recordId, orderId = id, paymentAmount = 1600, paymentDate = DateTime.Today, invoiceAmount = 1600 });
        var record = await AdminOrders.Get(admin, $"/api/Order/GetPaymentRecord?id={recordId}");
        // The update is read back with amount 1600. The creator name is that of the signed-in
        // seeded account.
        Assert.Equal((1600, "預設管理員"), (record!["paymentAmount"]!.GetValue<int>(), record["creatorName"]?.GetValue<string>()));
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/Order/DeletePaymentRecord?id={recordId}")).StatusCode);
        Assert.Empty((await AdminOrders.Get(admin, $"/api/Order/GetPaymentRecordList?orderId={id}"))!.AsArray());
        // Deleting a record that is already gone answers 470, not 404.
        Assert.Equal(470, await AdminOrders.Refused(admin.DeleteAsync($"/api/Order/DeletePaymentRecord?id={recordId}")));

        // A freight charge (store to home) carries the new delivery address; a repair charge has none.
        var delivery = new { receiver = "Charge R", mobile = "0933444555", zipCode = zip, county = "臺北市", city = "中正區", address = "Charge Rd 7" };
        // A charge of type 100 carries a delivery, and one of type 200 is sent without any
        // delivery.
        await AdminOrders.Post(admin, "/api/Order/CreateOther", new { orderId = id, orderDetailId = -1, enType = 100, enBillingTarget = 100, fee = 300, enPaymentStatus = 100, enShippingMethod = 600, delivery });
        await AdminOrders.Post(admin, "/api/Order/CreateOther", new { orderId = id, orderDetailId = -1, enType = 200, enBillingTarget = 200, fee = 800, enPaymentStatus = 100, enShippingMethod = 600 });
        List<OrderOther> others;
        using (var db = TestDb.Context())
            others = await db.OrderOther.Where(o => o.OrderId == id && o.DeleteDatetime == null).OrderBy(o => o.Id).ToListAsync();
        // Rows are ordered by id, so others[1] is the second charge. With no delivery it has
        // OrderAddressId -1 and keeps its type, target, payment status and shipping method.
        Assert.Equal((-1, 200, 200, 100, 600), (others[1].OrderAddressId, others[1].EN_Type, others[1].EN_BillingTarget, others[1].EN_PaymentStatus, others[1].EN_ShippingMethod));
        var charge = await AdminOrders.Get(admin, $"/api/Order/GetOther?id={others[0].Id}");
        Assert.Equal(("Charge Rd 7", 300m), (charge!["delivery"]!["address"]!.GetValue<string>(), charge["fee"]!.GetValue<decimal>()));
        Assert.Equal((100, 100, 100, 600), (charge["enType"]!.GetValue<int>(), charge["enBillingTarget"]!.GetValue<int>(), charge["enPaymentStatus"]!.GetValue<int>(), charge["enShippingMethod"]!.GetValue<int>()));
        // The order's full main data now shows the freight charge's delivery address.
        Assert.Equal("Charge Rd 7", (await AdminOrders.Get(admin, $"/api/Order/GetFullOrderMain?id={id}"))!["delivery"]!["address"]!.GetValue<string>());

        // with { } sends a copy of the anonymous delivery object, with the same address, alongside
        // the new fee and payment status.
        await AdminOrders.Patch(admin, "/api/Order/UpdateOther", new { id = others[0].Id, orderId = id, orderDetailId = -1, enType = 100, enBillingTarget = 100, fee = 350, enPaymentStatus = 300, enShippingMethod = 600, delivery = delivery with { } });
        charge = await AdminOrders.Get(admin, $"/api/Order/GetOther?id={others[0].Id}");
        Assert.Equal((350m, 300), (charge!["fee"]!.GetValue<decimal>(), charge["enPaymentStatus"]!.GetValue<int>()));
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/Order/DeleteOther?id={others[0].Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/Order/DeleteOther?id={others[1].Id}")).StatusCode);
        // GetOther on the deleted charge answers 470.
        Assert.Equal(470, await AdminOrders.Refused(admin.GetAsync($"/api/Order/GetOther?id={others[0].Id}")));
        // Deleting the freight charge put the delivery back to the customer's address.
        Assert.Equal("Tenant Rd 1", (await AdminOrders.Get(admin, $"/api/Order/GetFullOrderMain?id={id}"))!["delivery"]!["address"]!.GetValue<string>());
    }

    [Fact]
    public async Task LookUpsPrintProductPaymentStatusAndCalculatedFreight()
    {
        var (shop, store, staff) = await TestData.NewShop();
        var (id, _, productId, zip) = await AdminOrders.WebOrder(_web);
        var admin = await _admin.SignedIn();
        // The new market is listed, and its store list includes the store's name.
        Assert.Contains((await AdminOrders.Get(admin, "/api/Order/GetMarketList"))!.AsArray(), m => m!["id"]!.GetValue<long>() == shop.Id);
        Assert.Contains((await AdminOrders.Get(admin, $"/api/Order/GetMarketStoreList?marketId={shop.Id}"))!.AsArray(), s => s!.ToJsonString().Contains(store.Name));

        var product = await AdminOrders.Get(admin, $"/api/Order/GetProduct?pid={productId}&oid={id}");
        Assert.Equal(productId, product!["id"]!.GetValue<long>());
        var statuses = (await AdminOrders.Get(admin, "/api/Order/GetPaymentStatus"))!.AsArray();
        // Payment statuses come back as 100, 200 and 300 in that order. Other tests share the
        // database, so the count under 100 is only checked to be at least one.
        Assert.Equal(new[] { 100, 200, 300 }, statuses.Select(s => s!["value"]!.GetValue<int>()));
        Assert.True(statuses[0]!["count"]!.GetValue<int>() >= 1);

        var start = DateTime.Today.AddDays(2);
        // Calculate prices the line from its freight type and the order's zip, which gives the 500
        // delivery freight.
        var calc = await AdminOrders.Post(admin, "/api/Order/Calculate", new
        {
            id, enShippingMethod = 200, delivery = new { zipCode = zip },
            details = new { list = new[] { new { productId, freightTypeId = (await AdminOrders.Lines(id)).Single().FreightTypeId, startDate = start, endDate = start.AddMonths(1) } } },
        });
        Assert.Equal(500m, calc!["details"]!["list"]![0]!["deliveryFreightage"]!.GetValue<decimal>());

        await AdminOrders.Get(admin, $"/api/Order/TransToShip?id={id}");
        // After shipping, GetPrint gives one entry whose order details list the product.
        var print = (await AdminOrders.Get(admin, $"/api/Order/GetPrint?orderId={id}"))!.AsArray();
        Assert.Equal(productId, print.Single()!["orderObj"]!["details"]!["list"]![0]!["productId"]!.GetValue<long>());
    }

    [Fact]
    public async Task AppendedLinesJoinTheDaysPackingAndAreRefusedOnceItShipped()
    {
        var (id, _, _, _, ft) = await AdminOrders.WebOrderWithFreight(_web);
        var admin = await _admin.SignedIn();
        await AdminOrders.Patch(admin, $"/api/Order/TransToOrder?id={id}", new { });
        // The order is moved into the order list and shipped, leaving one packing for the appends
        // to join.
        var packing = (await AdminOrders.Get(admin, $"/api/Order/TransToShip?id={id}"))!.AsArray().Single()!["id"]!.GetValue<long>();
        var start = (await AdminOrders.Lines(id)).Single().StartDate!.Value;

        var p2 = await AdminOrders.NewProduct(admin, ft);
        // Appending on the same start day returns that same packing, and the new line is at status
        // 300.
        var packages = (await AdminOrders.Post(admin, "/api/Order/AppendDetail", AdminOrders.Line(id, p2, start)))!.AsArray();
        Assert.Equal(packing, packages.Single()!["id"]!.GetValue<long>());
        Assert.Equal(300, (await AdminOrders.Lines(id)).Single(d => d.ProductId == p2).EN_Status);
        var p3 = await AdminOrders.NewProduct(admin, ft);
        // A start three days later gets a packing of its own.
        var later = (await AdminOrders.Post(admin, "/api/Order/AppendDetail", AdminOrders.Line(id, p3, start.AddDays(3))))!.AsArray().Single()!["id"]!.GetValue<long>();
        Assert.NotEqual(packing, later);
        // Delivery freight is charged once a day: the appended line of the first day rides with the first one.
        var lines = await AdminOrders.Lines(id);
        // Lines starting on the first day share one 500 freight between them, and the line three
        // days later pays its own 500.
        Assert.Equal((500m, 500m), (lines.Where(d => d.StartDate == start).Sum(d => d.DeliveryFreightage), lines.Single(d => d.ProductId == p3).DeliveryFreightage));
        using (var db = TestDb.Context())
        {
            // The first packing now holds two live details. It is then marked shipped with status
            // 400 through the repository.
            Assert.Equal(2, await db.PackingDetail.CountAsync(d => d.PackingId == packing && d.DeleteDatetime == null));
            var repo = new EFRepository<PackingMain>(db);
            var shipped = await repo.FirstOrDefaultAsync(p => p.Id == packing);
            shipped.EN_Status = 400;
            await repo.UpdateAsync(shipped, 1);
        }
        var p4 = await AdminOrders.NewProduct(admin, ft);
        // Appending to a day whose packing has shipped is refused with 709, and no line is
        // written.
        Assert.Equal(709, await AdminOrders.Refused(admin.PostAsJsonAsync("/api/Order/AppendDetail", AdminOrders.Line(id, p4, start))));
        Assert.DoesNotContain(await AdminOrders.Lines(id), d => d.ProductId == p4);
    }
}

/// <summary> Sale orders with their packing (PackingSaleOrder). </summary>
public class PackingSaleOrderTests : IClassFixture<WebFactory>, IClassFixture<AdminFactory>
{
    private readonly WebFactory _web;
    private readonly AdminFactory _admin;
    public PackingSaleOrderTests(WebFactory web, AdminFactory admin) { _web = web; _admin = admin; }

    /// <summary> A sale order body selling the given items of the product; no items gives no lines. </summary>
    private static object Order(string memo, long productId, IEnumerable<(long id, string propertyNo)> stocks, long id = 0) => new
    {
        id, shippingDate = DateTime.Today.AddDays(3), enPayMethod = 100, enPaymentStatus = 300, memo,
        delivery = new { receiver = "Buyer", mobile = "0911222333", zipCode = "100", county = "臺北市", city = "中正區", address = "Sale Rd 1" },
        invoice = new { enInvoiceType = 100, enBillType = 200, mobileBarcode = "/XYZ1234" },
        details = stocks.Any() ? new object[] { new { productId, unitPrice = 12000, stocks = stocks.Select(s => new { stockId = s.id, s.propertyNo }).ToArray() } } : new object[0],
    };

    /// <summary>
    /// Maps each stock id to its status. Callers order by key so the values line up with the stocks
    /// in id order.
    /// </summary>
    private static async Task<Dictionary<long, int>> Statuses(IEnumerable<(long id, string)> stocks)
    {
        var ids = stocks.Select(s => s.id).ToList();
        using var db = TestDb.Context();
        return await db.Stock.Where(s => ids.Contains(s.Id)).ToDictionaryAsync(s => s.Id, s => (int)s.Status);
    }

    /// <summary>
    /// Each call makes its own category, freight type and product. The stock units are therefore
    /// used by this test alone.
    /// </summary>
    private async Task<(HttpClient admin, Catalogue.Product product, List<(long id, string propertyNo)> stocks)> ProductWithStock(int count)
    {
        var admin = await _admin.SignedIn();
        var product = await Catalogue.NewProduct(admin, await Catalogue.NewCategory(admin), await Catalogue.NewFreightType(admin));
        return (admin, product, await Catalogue.NewStocks(admin, product.Id, count));
    }

    [Fact]
    public async Task SaleOrderReservesStockIsPackedCheckedAndDeleted()
    {
        var (admin, product, stocks) = await ProductWithStock(3);
        // The product picker and GetProduct find the new product by name, and all three units are
        // available.
        var listed = await AdminOrders.Post(admin, "/api/PackingSaleOrder/GetProductListWithStock", new { keyword = product.Name, currentPage = 1, pageSize = 10 });
        Assert.Contains(product.Name, listed!.ToJsonString());
        Assert.Equal(product.Name, (await AdminOrders.Get(admin, $"/api/PackingSaleOrder/GetProduct?id={product.Id}"))!["name"]!.GetValue<string>());
        Assert.Equal(3, (await AdminOrders.Get(admin, $"/api/PackingSaleOrder/GetAvailableStockList?productId={product.Id}"))!.AsArray().Count);

        // Selling the first two units sets them to 200. The third stays at 100 and is the only one
        // still listed as available.
        var saleId = (await AdminOrders.Post(admin, "/api/PackingSaleOrder/Create", Order("sale", product.Id, stocks.Take(2))))!["id"]!.GetValue<long>();
        Assert.Equal(new[] { 200, 200, 100 }, (await Statuses(stocks)).OrderBy(s => s.Key).Select(s => s.Value));
        Assert.Equal(stocks[2].id, (await AdminOrders.Get(admin, $"/api/PackingSaleOrder/GetAvailableStockList?productId={product.Id}"))!.AsArray().Single()!["stockId"]!.GetValue<long>());
        var packing = await AdminOrders.Get(admin, $"/api/PackingSaleOrder/GetPackingByOrderId?id={saleId}");
        // The sale's packing has type 300, status 100 and the order's memo.
        Assert.Equal((300, 100, "sale"), (packing!["enType"]!.GetValue<int>(), packing["enStatus"]!.GetValue<int>(), packing["memo"]!.GetValue<string>()));
        var packingId = packing["id"]!.GetValue<long>();
        using (var db = TestDb.Context())
        {
            // One packing detail stands for the product with Qty 2, not one detail per unit.
            Assert.Equal(2, (await db.PackingDetail.SingleAsync(d => d.PackingId == packingId)).Qty);
            var sale = await db.SaleOrderMain.SingleAsync(o => o.Id == saleId);
            Assert.Equal((300, "/XYZ1234", DateTime.Today.AddDays(3)), (sale.EN_PaymentStatus, sale.MobileBarcode, sale.ShippingDate));
            // The sale order saves two addresses, of types 100 and 300.
            Assert.Equal(new[] { 100, 300 }, await db.SaleOrderAddress.Where(a => a.OrderId == saleId).Select(a => (int)a.EN_Type).OrderBy(t => t).ToListAsync());
            Assert.Equal("建立銷售出貨單-加入輔具", (await db.StockLog.FirstAsync(l => l.StockId == stocks[0].id && l.Status == 200)).Memo);
        }

        // The first item is swapped for the third: it is released and the third reserved.
        await AdminOrders.Patch(admin, "/api/PackingSaleOrder/Update", Order("sale 2", product.Id, stocks.Skip(1), saleId));
        // The update swaps the first unit for the third, giving statuses of 100, 200 and 200. The
        // packing memo follows the order.
        Assert.Equal(new[] { 100, 200, 200 }, (await Statuses(stocks)).OrderBy(s => s.Key).Select(s => s.Value));
        Assert.Equal("sale 2", (await AdminOrders.Get(admin, $"/api/PackingSaleOrder/GetPackingByOrderId?id={saleId}"))!["memo"]!.GetValue<string>());

        // ConfirmQC sets the packing to 200 with a qcDate, and a second ConfirmQC is refused with
        // 829. RestoreQC works the same way, back to 100 once and 829 after that.
        await AdminOrders.Patch(admin, $"/api/PackingSaleOrder/ConfirmQC?id={saleId}", new { });
        packing = await AdminOrders.Get(admin, $"/api/PackingSaleOrder/GetPackingByOrderId?id={saleId}");
        Assert.Equal(200, packing!["enStatus"]!.GetValue<int>());
        Assert.NotNull(packing["qcDate"]!.GetValue<DateTime?>());
        Assert.Equal(829, await AdminOrders.Refused(admin.PatchAsync($"/api/PackingSaleOrder/ConfirmQC?id={saleId}", null)));
        await AdminOrders.Patch(admin, $"/api/PackingSaleOrder/RestoreQC?id={saleId}", new { });
        Assert.Equal(100, (await AdminOrders.Get(admin, $"/api/PackingSaleOrder/GetPackingByOrderId?id={saleId}"))!["enStatus"]!.GetValue<int>());
        Assert.Equal(829, await AdminOrders.Refused(admin.PatchAsync($"/api/PackingSaleOrder/RestoreQC?id={saleId}", null)));

        // Delete releases every unit to 100. After that the packing lookup and ConfirmQC on the id
        // answer 404.
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/PackingSaleOrder/Delete?id={saleId}")).StatusCode);
        Assert.All((await Statuses(stocks)).Values, s => Assert.Equal(100, s));
        Assert.Equal(404, await AdminOrders.Refused(admin.GetAsync($"/api/PackingSaleOrder/GetPackingByOrderId?id={saleId}")));
        Assert.Equal(404, await AdminOrders.Refused(admin.PatchAsync($"/api/PackingSaleOrder/ConfirmQC?id={saleId}", null)));
    }

    [Fact]
    public async Task RefusedSaleOrdersWriteNothingAndShippedOnesStay()
    {
        var (admin, product, stocks) = await ProductWithStock(2);
        var memo = TestData.Unique("memo");
        // A reserved item cannot be sold twice; the refused order leaves no rows behind.
        var first = (await AdminOrders.Post(admin, "/api/PackingSaleOrder/Create", Order("first", product.Id, stocks.Take(1))))!["id"]!.GetValue<long>();
        // An order that includes an already reserved unit is refused with 999. An almost empty
        // body is refused with 470.
        Assert.Equal(999, await AdminOrders.Refused(admin.PostAsJsonAsync("/api/PackingSaleOrder/Create", Order(memo, product.Id, stocks))));
        Assert.Equal(470, await AdminOrders.Refused(admin.PostAsJsonAsync("/api/PackingSaleOrder/Create", new { delivery = new { zipCode = "" }, invoice = new { enBillType = 200 } })));
        // The refused order wrote no rows, and the unit statuses are unchanged.
        using (var db = TestDb.Context())
            Assert.False(await db.SaleOrderMain.AnyAsync(o => o.Memo == memo));
        Assert.Equal(new[] { 200, 100 }, (await Statuses(stocks)).OrderBy(s => s.Key).Select(s => s.Value));
        // An update without lines releases every item; lines sent again reserve theirs.
        await AdminOrders.Patch(admin, "/api/PackingSaleOrder/Update", Order("first", product.Id, stocks.Take(0), first));
        // An update with no lines releases every unit, and sending the line again reserves its
        // unit.
        Assert.Equal(new[] { 100, 100 }, (await Statuses(stocks)).OrderBy(s => s.Key).Select(s => s.Value));
        await AdminOrders.Patch(admin, "/api/PackingSaleOrder/Update", Order("first", product.Id, stocks.Take(1), first));
        Assert.Equal(new[] { 200, 100 }, (await Statuses(stocks)).OrderBy(s => s.Key).Select(s => s.Value));

        // Once its packing has shipped, the order can be neither changed nor deleted.
        using (var db = TestDb.Context())
        {
            // The sale packing is found as the live type-300 packing of the order and marked
            // shipped with status 400.
            var repo = new EFRepository<PackingMain>(db);
            var packing = await repo.FirstOrDefaultAsync(p => p.OrderMainId == first && p.EN_Type == 300 && p.DeleteDatetime == null);
            packing.EN_Status = 400;
            await repo.UpdateAsync(packing, 1);
        }
        // Once the packing has shipped, Update and Delete answer 999 and ConfirmQC answers 829.
        // The reserved unit keeps its status.
        Assert.Equal(999, await AdminOrders.Refused(admin.PatchAsJsonAsync("/api/PackingSaleOrder/Update", Order("changed", product.Id, stocks.Skip(1), first))));
        Assert.Equal(999, await AdminOrders.Refused(admin.DeleteAsync($"/api/PackingSaleOrder/Delete?id={first}")));
        Assert.Equal(829, await AdminOrders.Refused(admin.PatchAsync($"/api/PackingSaleOrder/ConfirmQC?id={first}", null)));
        Assert.Equal(new[] { 200, 100 }, (await Statuses(stocks)).OrderBy(s => s.Key).Select(s => s.Value));
    }

    [Fact]
    public async Task OrderAddressFindsAStorefrontOrderByItsDelivery()
    {
        var (id, num, _, zip) = await AdminOrders.WebOrder(_web);
        var admin = await _admin.SignedIn();
        // Each storefront order here has its own zip, so a keyword search on that zip finds
        // exactly this one order. It also shows the order's delivery address and invoice bill
        // type.
        var item = (await AdminOrders.Post(admin, "/api/PackingSaleOrder/GetOrderAddress", new { keyword = zip, currentPage = 1, pageSize = 10 }))!["list"]!.AsArray().Single()!;
        Assert.Equal((num, zip, "Home Rd 9"), (item["orderNum"]!.GetValue<string>(), item["delivery"]!["zipCode"]!.GetValue<string>(), item["delivery"]!["address"]!.GetValue<string>()));
        Assert.Equal(200, item["invoice"]!["enBillType"]!.GetValue<int>());
    }
}
