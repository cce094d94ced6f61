/*
 * Checks the customer and staff order listings end to end over HTTP. Each test builds a rentable
 * product and signed-in clients through the shared OrderFlow helpers and places orders. Some tests
 * then force order states straight in the database before reading the list, count and detail
 * endpoints. Get and Ids wrap the calls so that a failing response shows its URL and body. Each
 * test makes its own product and users, so the counts it asserts start from that user's own
 * orders.
 */
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static ZendeVio.Tests.Web.OrderFlow;

namespace ZendeVio.Tests.Web;

/// <summary> My orders — lists, counts, detail, and the lists by rental state. </summary>
public class OrderListTests : IClassFixture<WebFactory>
{
    private readonly WebFactory _web;
    public OrderListTests(WebFactory web) => _web = web;

    /// <summary>
    /// Asserts success before parsing, with the URL and body as the failure message, so a refused
    /// call shows why instead of failing later on a missing JSON property.
    /// </summary>
    private static async Task<JsonNode> Get(HttpClient c, string url)
    {
        var r = await c.GetAsync(url);
        var body = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, url + ": " + body);
        return JsonNode.Parse(body)!;
    }

    [Fact]
    public async Task CustomerListsCountsAndOpensTheirOrder()
    {
        var (productId, zip, _) = await NewRentable();
        var (client, _) = await _web.NewCustomer();
        var id = (await PlaceOrder(client, productId, zip))["id"]!.GetValue<long>();

        // The page object carries the rows under "list" and the total under "pageingInfo", spelled
        // as the API returns it.
        var list = await Get(client, "/api/Order/GetList?currentPage=1&pageSize=10");
        Assert.Equal(id, list["list"]![0]!["id"]!.GetValue<long>());
        Assert.Equal(1, list["pageingInfo"]!["totalCount"]!.GetValue<int>());
        // GetCount groups counts by main status under string keys: the fresh order counts once
        // under "100" and nothing yet under "700".
        var count = await Get(client, "/api/Order/GetCount");
        Assert.Equal(1, count["qzAll"]!["100"]!.GetValue<int>());
        Assert.Equal(0, count["qzAll"]!["700"]!.GetValue<int>());

        var page = await Get(client, "/api/Order/OnGetList?status=100");
        Assert.Equal(id, page["list"]![0]!["id"]!.GetValue<long>());
        Assert.Equal(productId, page["list"]![0]!["details"]!["list"]![0]!["productId"]!.GetValue<long>());
        // The keyword search finds the same order as its first hit.
        Assert.Equal(id, (await Get(client, "/api/Order/GetAll?keyword=Tenant"))["list"]![0]!["id"]!.GetValue<long>());

        // GetOne and SingleOrder must give the same shape: the ordered product in details, and a
        // delivery row tied back to the order with the address given at placement.
        foreach (var url in new[] { "/api/Order/GetOne?id=", "/api/Order/SingleOrder?id=" })
        {
            var one = await Get(client, url + id);
            Assert.Equal(productId, one["details"]!["list"]![0]!["productId"]!.GetValue<long>());
            Assert.Equal((id, "Home Rd 9"), (one["delivery"]!["orderId"]!.GetValue<long>(), one["delivery"]!["address"]!.GetValue<string>()));
        }
    }

    /// <summary>
    /// Expects a bare JSON array and keeps the server's order, which the list assertions below
    /// compare exactly.
    /// </summary>
    private static async Task<List<long>> Ids(HttpClient c, string url) =>
        (await Get(c, url)).AsArray().Select(o => o!["id"]!.GetValue<long>()).ToList();

    [Fact]
    public async Task CustomersSeeTheirOwnOrdersAndStaffTheirStores()
    {
        // Five in stock so that both the customer's order and the staff member's order can be
        // placed.
        var (productId, zip, _) = await NewRentable(stocks: 5);
        var (customer, _) = await _web.NewCustomer();
        var (other, _) = await _web.NewCustomer();
        var (staff, store, _) = await NewStaff(_web);
        var (otherStaff, _, _) = await NewStaff(_web);
        var mine = (await PlaceOrder(customer, productId, zip))["id"]!.GetValue<long>();
        // The staff member's order belongs to their store, which decides the visibility checks
        // below.
        var stores = (await PlaceOrder(staff, productId, zip))["id"]!.GetValue<long>();

        // Another customer's order is refused with 400 on both detail endpoints and counts nowhere
        // in their own list.
        Assert.Equal(HttpStatusCode.BadRequest, (await other.GetAsync("/api/Order/GetOne?id=" + mine)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await other.GetAsync("/api/Order/SingleOrder?id=" + mine)).StatusCode);
        Assert.Equal(0, (await Get(other, "/api/Order/GetList?currentPage=1&pageSize=10"))["pageingInfo"]!["totalCount"]!.GetValue<int>());
        // Store staff see the orders of their own store only, not a customer's nor another store's.
        Assert.Equal(HttpStatusCode.BadRequest, (await staff.GetAsync("/api/Order/GetOne?id=" + mine)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await otherStaff.GetAsync("/api/Order/GetOrder?id=" + stores)).StatusCode);
        Assert.Equal(stores, (await Get(staff, "/api/Order/GetOne?id=" + stores))["id"]!.GetValue<long>());
        // Without a status filter, the staff list holds exactly the store's order and not the
        // customer's.
        var page = await Get(staff, "/api/Order/OnGetList");
        Assert.Equal(stores, Assert.Single(page["list"]!.AsArray())!["id"]!.GetValue<long>());
        // Filtering by status 210 finds the staff-placed order, while a customer's fresh order in
        // the first test counts under 100.
        Assert.Equal(1, (await Get(staff, "/api/Order/GetList?currentPage=1&pageSize=10&status=210"))["pageingInfo"]!["totalCount"]!.GetValue<int>());
    }

    [Fact]
    public async Task RentedOrdersAreListedByTheirRentalState()
    {
        var (productId, zip, _) = await NewRentable(stocks: 5);
        var (client, _) = await _web.NewCustomer();
        // Places an order and forces it to main status 700 with the given line status, end date,
        // payment status and renew status; by default payment status is 300 and no renew choice is
        // made.
        async Task<long> Rented(DateTime end, int detailStatus = 700, int payment = 300, int renewStatus = 0)
        {
            var id = (await PlaceOrder(client, productId, zip))["id"]!.GetValue<long>();
            await SetState(id, 700, detailStatus, end, payment, renewStatus);
            return id;
        }
        // Ends in 20 days with payment status 100, and is the only order on both the rented list
        // and the unpaid list.
        var renting = await Rented(DateTime.Today.AddDays(20), payment: 100);
        // Ends in 2 days, so it lands on the expiring list instead of the rented list.
        var expiring = await Rented(DateTime.Today.AddDays(2));
        var overdue = await Rented(DateTime.Today.AddDays(-1)); // ended, nothing chosen yet: still to renew or return
        // Line status 900 with renew status 200 puts this order on the returnable list alone.
        var returning = await Rented(DateTime.Today.AddDays(-5), detailStatus: 900, renewStatus: 200);
        var inquiry = (await PlaceOrder(client, productId, zip))["id"]!.GetValue<long>();

        Assert.Equal(new[] { renting }, await Ids(client, "/api/Order/GetRentedList"));
        // Order matters here: the overdue rental is listed before the expiring one.
        Assert.Equal(new[] { overdue, expiring }, await Ids(client, "/api/Order/GetExpiringList"));
        Assert.Equal(new[] { returning }, await Ids(client, "/api/Order/GetReturnableList"));
        Assert.Equal(new[] { renting }, await Ids(client, "/api/Order/GetUnpaidList"));
        var count = (await Get(client, "/api/Order/GetCount"))["qzAll"]!;
        // The untouched inquiry counts under 100, and the four forced rentals count under 700.
        Assert.Equal((1, 4), (count["100"]!.GetValue<int>(), count["700"]!.GetValue<int>()));
        Assert.DoesNotContain(inquiry, await Ids(client, "/api/Order/GetUnpaidList"));
    }

    [Fact]
    public async Task AnOrderWhoseLinesHaveNoStartDateIsStillListed()
    {
        var (productId, zip, _) = await NewRentable();
        var (client, _) = await _web.NewCustomer();
        var id = (await PlaceOrder(client, productId, zip))["id"]!.GetValue<long>();
        // No end date is passed here, and payment status 100 keeps the order on the unpaid list.
        await SetState(id, 700, 700, paymentStatus: 100);
        // The context only reads the line ids; each line's StartDate is then set to null through
        // Update.
        using (var db = TestDb.Context())
            foreach (var line in await db.OrderDetail.Where(d => d.OrderId == id).Select(d => d.Id).ToListAsync())
                await Update<ZendeVio.Core.Entities.OrderDetail>(line, d => d.StartDate = null);

        // Lines with a null start date must not drop the order from either list.
        Assert.Equal(new[] { id }, await Ids(client, "/api/Order/GetUnpaidList"));
        Assert.Equal(new[] { id }, await Ids(client, "/api/Order/GetRentedList"));
    }
}
