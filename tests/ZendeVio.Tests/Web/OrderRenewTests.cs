/*
 * Covers renewing or returning rented lines. RentedOrder places a customer order and forces it to
 * rented, ending in two days. Load fetches the renew form from GetRenewOrder, and each test marks
 * lines with enRenewStatus 100 to renew or 200 to return. CalculateRenew prices the form, and a
 * PATCH to Renew commits it. The tests then read the database for the original lines, the renewal
 * order with its copied lines, or the takeback rows that a return creates. Freight amounts come
 * from the area's freight row for the item's freight type, which the tests raise or extend to
 * follow the extra charge.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Xunit;
using ZendeVio.Core.Entities;
using static ZendeVio.Tests.Web.OrderFlow;

namespace ZendeVio.Tests.Web;

/// <summary> Renew or return rented items (GetRenewOrder, CalculateRenew, Renew, HandleRenewFreightage). </summary>
public class OrderRenewTests : IClassFixture<WebFactory>
{
    private readonly WebFactory _web;
    public OrderRenewTests(WebFactory web) => _web = web;

    /// <summary> A customer's order of a recoverable product, rented (700) and ending in two days. </summary>
    private async Task<(HttpClient client, long orderId, long productId, long freightTypeId)> RentedOrder()
    {
        // Freightage 500 sets the takeback rate that the placed line records.
        var (productId, zip, freightTypeId) = await NewRentable(freightage: 500);
        var (client, _) = await _web.NewCustomer();
        var id = (await PlaceOrder(client, productId, zip))["id"]!.GetValue<long>();
        // An end date two days ahead puts the order on the expiring list, as the first test
        // checks.
        await SetState(id, 700, 700, DateTime.Today.AddDays(2));
        return (client, id, productId, freightTypeId);
    }

    private static async Task<JsonObject> Load(HttpClient client, long orderId)
    {
        // Fails with the response body on refusal; the parsed form is then edited in place so
        // tests can mark lines and post it back whole.
        var r = await client.GetAsync($"/api/Order/GetRenewOrder?orderId={orderId}&listType=200");
        var body = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, body);
        var renew = JsonNode.Parse(body)!.AsObject();
        var inv = renew["invoice"]!;
        // Fills the invoice and payment fields on the form before it is posted to CalculateRenew
        // or Renew.
        inv["enInvoiceType"] = 100; inv["enBillType"] = 200; inv["mobileBarcode"] = "/ABC1234";
        renew["enPayMethod"] = 100;
        return renew;
    }

    [Fact]
    public async Task CustomerRenewsAnExpiringRental()
    {
        var (client, id, productId, _) = await RentedOrder();
        Assert.Contains(JsonNode.Parse(await client.GetStringAsync("/api/Order/GetExpiringList"))!.AsArray(), o => o!["id"]!.GetValue<long>() == id);

        var renew = await Load(client, id);
        var line = renew["details"]![0]!;
        // The renewal starts the day after the current end: the end is today+2, so the start is
        // today+3.
        Assert.Equal(DateTime.Today.AddDays(3), line["renewStartDate"]!.GetValue<DateTime>());
        line["enRenewStatus"] = 100;
        // CalculateRenew still answers 1000 despite the posted 1.
        line["unitPrice"] = 1; // the price comes from the product, not from the client
        var calc = await client.PostAsJsonAsync("/api/Order/CalculateRenew", renew);
        var priced = JsonNode.Parse(await calc.Content.ReadAsStringAsync())!;
        Assert.True(calc.IsSuccessStatusCode, priced.ToJsonString());
        Assert.Equal(1000, priced["details"]![0]!["unitPrice"]!.GetValue<int>());

        // The renewal's payment receipt is uploaded beforehand against the negated order id, and moves to the renewal.
        Assert.True((await OrderReceiptTests.Upload(client, -id, "receipt")).IsSuccessStatusCode);
        // Before Renew runs, the receipt is listed under -id; afterwards it sits on the renewal's
        // id.
        Assert.Single(JsonNode.Parse(await client.GetStringAsync("/api/Order/GetReceiptList?id=" + -id))!.AsArray());
        // Renew is a PATCH that takes the same form.
        var r = await client.PatchAsJsonAsync("/api/Order/Renew", renew);
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
        using var db = TestDb.Context();
        // The original line closes at 800 with renew status 100, and the master order follows to
        // 800.
        var old = await db.OrderDetail.SingleAsync(d => d.OrderId == id);
        Assert.Equal((800, 100), (old.EN_Status, old.EN_RenewStatus));
        var master = await db.OrderMain.SingleAsync(o => o.Id == id);
        Assert.Equal(800, master.EN_Status);
        // The renewal is a new OrderMain of type 200 that points back through OriginalId, numbered
        // as the master's number plus "#001".
        var renewal = await db.OrderMain.SingleAsync(o => o.OriginalId == id && o.EN_Type == 200);
        Assert.Equal(master.OrderNum + "#001", renewal.OrderNum);
        var next = await db.OrderDetail.SingleAsync(d => d.OrderId == renewal.Id);
        // The new line copies the product at the calculated 1000, points at the old line through
        // OriginalId, and starts rented at 700 from today+3.
        Assert.Equal((productId, 1000, old.Id, 700), (next.ProductId, next.UnitPrice, next.OriginalId, next.EN_Status));
        Assert.Equal(DateTime.Today.AddDays(3), next.StartDate);
        // The renewal comes out at status 210 with payment status 200, and the receipt uploaded
        // under -id now belongs to it, undeleted.
        Assert.Equal((210, 200), (renewal.EN_Status, renewal.EN_PaymentStatus));
        Assert.True(await db.OrderReceipt.AnyAsync(o => o.OrderId == renewal.Id && o.DeleteDatetime == null));
    }

    [Fact]
    public async Task ReturnOpensATakebackAtTheCurrentFreightRate()
    {
        var (client, id, productId, freightTypeId) = await RentedOrder();
        // The placed line recorded a takeback freight of 500 at order time.
        using (var db = TestDb.Context())
            Assert.Equal(500m, (await db.OrderDetail.SingleAsync(d => d.OrderId == id)).TakebackFreightage);
        // The back-office raises the takeback rate of the area to 800: a return now owes the 300 more.
        long freightId;
        using (var db = TestDb.Context())
            freightId = (await db.Freight.SingleAsync(f => f.TypeId == freightTypeId)).Id;
        // Raising the area's freight row to 800 leaves the recorded 500 on the line; the
        // difference between them is what CalculateRenew reports.
        await Update<Freight>(freightId, f => f.Freightage = 800);

        var renew = await Load(client, id);
        renew["details"]![0]!["enRenewStatus"] = 200;
        var priced = JsonNode.Parse(await (await client.PostAsJsonAsync("/api/Order/CalculateRenew", renew)).Content.ReadAsStringAsync())!;
        // 800 current minus 500 recorded gives 300.
        Assert.Equal(300m, priced["details"]![0]!["renewTakebackFreightage"]!.GetValue<decimal>());

        var r = await client.PatchAsJsonAsync("/api/Order/Renew", renew);
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
        using var check = TestDb.Context();
        var detail = await check.OrderDetail.SingleAsync(d => d.OrderId == id);
        // A return closes the line at 900 with renew status 200 and the master at 800, and creates
        // no renewal order.
        Assert.Equal((900, 200), (detail.EN_Status, detail.EN_RenewStatus));
        Assert.Equal(800, (await check.OrderMain.SingleAsync(o => o.Id == id)).EN_Status);
        Assert.False(await check.OrderMain.AnyAsync(o => o.OriginalId == id));
        // It opens one RecycleMain for the order with a RecycleDetail for the line at quantity 1,
        // and charges the 300 difference as an OrderOther fee on that line.
        var recycle = await check.RecycleMain.SingleAsync(m => m.OrderMainId == id);
        var taken = await check.RecycleDetail.SingleAsync(d => d.RecycleId == recycle.Id && d.OrderDetailId == detail.Id);
        Assert.Equal((productId, 1), (taken.ProductId, taken.Qty));
        Assert.Equal(300m, (await check.OrderOther.SingleAsync(o => o.OrderId == id && o.OrderDetailId == detail.Id)).Fee);
    }

    [Fact]
    public async Task ARentalOverThreeDaysLateCanOnlyBeRenewed()
    {
        var (client, id, _, _) = await RentedOrder();
        // Moving the end to four days in the past makes the rental late enough that a return is
        // refused.
        await SetState(id, 700, 700, DateTime.Today.AddDays(-4));
        var renew = await Load(client, id);
        renew["details"]![0]!["enRenewStatus"] = 200;
        Assert.Equal(839, await ErrorCode(await client.PatchAsJsonAsync("/api/Order/Renew", renew))); // NotAllowReturn
        // A line left unmarked (0) is neither renewed nor returned.
        renew["details"]![0]!["enRenewStatus"] = 0;
        var kept = await client.PatchAsJsonAsync("/api/Order/Renew", renew);
        Assert.True(kept.IsSuccessStatusCode, await kept.Content.ReadAsStringAsync());
        // Neither the refused return nor the unmarked post changed the line.
        using (var db = TestDb.Context())
        {
            var line = await db.OrderDetail.SingleAsync(d => d.OrderId == id);
            Assert.Equal((700, 0), (line.EN_Status, line.EN_RenewStatus));
        }

        // Someone else's order cannot be renewed.
        var (other, _) = await _web.NewCustomer();
        renew["details"]![0]!["enRenewStatus"] = 100;
        // Another customer gets error code 404 on both Renew and GetRenewOrder.
        Assert.Equal(404, await ErrorCode(await other.PatchAsJsonAsync("/api/Order/Renew", renew)));
        Assert.Equal(404, await ErrorCode(await other.GetAsync($"/api/Order/GetRenewOrder?orderId={id}&listType=200")));
        // The owner's renewal still succeeds after the refused attempt and the unmarked one.
        Assert.True((await client.PatchAsJsonAsync("/api/Order/Renew", renew)).IsSuccessStatusCode);
    }

    [Fact]
    public async Task TwoRentalsOfOneProductAreRenewedTogether()
    {
        var (productId, zip, _) = await NewRentable(freightage: 500);
        var (client, _) = await _web.NewCustomer();
        // Adding the product to the cart with periodType 100 before PlaceOrder gives the order a
        // second line of the same product.
        await AddToCart(client, productId, periodType: 100);
        var id = (await PlaceOrder(client, productId, zip))["id"]!.GetValue<long>();
        await SetState(id, 700, 700, DateTime.Today.AddDays(2));

        var renew = await Load(client, id);
        var lines = renew["details"]!.AsArray();
        Assert.Equal(2, lines.Count);
        foreach (var line in lines) line!["enRenewStatus"] = 100;
        var calc = await client.PostAsJsonAsync("/api/Order/CalculateRenew", renew);
        var priced = JsonNode.Parse(await calc.Content.ReadAsStringAsync())!;
        Assert.True(calc.IsSuccessStatusCode, priced.ToJsonString());
        // The two lines price differently, at 300 and 1000, so both sides are sorted before
        // comparing.
        Assert.Equal(new[] { 300, 1000 }, priced["details"]!.AsArray().Select(d => d!["unitPrice"]!.GetValue<int>()).Order());

        var r = await client.PatchAsJsonAsync("/api/Order/Renew", renew);
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
        using var db = TestDb.Context();
        var renewal = await db.OrderMain.SingleAsync(o => o.OriginalId == id && o.EN_Type == 200);
        // The renewal order carries both lines at the calculated prices.
        Assert.Equal(new[] { 300, 1000 }, (await db.OrderDetail.Where(d => d.OrderId == renewal.Id).Select(d => d.UnitPrice).ToListAsync()).Order());
    }

    [Fact]
    public async Task TakebackFreightIsPricedByTheItemsOwnFreightType()
    {
        // The item's own freight type stays at 500 throughout this test.
        var (client, id, _, freightTypeId) = await RentedOrder();
        // The area also prices another, dearer freight type (say care beds): it does not apply to this item.
        long areaId;
        using (var db = TestDb.Context())
            areaId = (await db.Freight.SingleAsync(f => f.TypeId == freightTypeId)).AreaId;
        // The extra row is for a new freight type in the same area, at 1200.
        await TestData.Add(new Freight { TypeId = (await TestData.NewFreightType()).Id, AreaId = areaId, Freightage = 1200 });

        var renew = await Load(client, id);
        renew["details"]![0]!["enRenewStatus"] = 200;
        var priced = JsonNode.Parse(await (await client.PostAsJsonAsync("/api/Order/CalculateRenew", renew)).Content.ReadAsStringAsync())!;
        // Only the item's own type counts: 500 now minus 500 recorded gives 0, so the 1200 never
        // applies.
        Assert.Equal(0m, priced["details"]![0]!["renewTakebackFreightage"]!.GetValue<decimal>());
    }
}
