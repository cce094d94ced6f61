/*
 * Checks how store staff work on a draft order (status 210) of their own store through GetOrder,
 * GetProduct, CalculateOrder, UpdateOrder and DeleteOrder. Each test places the order as staff
 * with the OrderFlow helpers and fetches it with GetOrder as a JsonObject. It then edits fields in
 * place and sends the same object back, so the form round-trips with its ids. Saved rows are read
 * through a new TestDb context and filtered on DeleteDatetime == null, so only live rows count.
 * Also checked: stock held by another confirmed order, refusal for other stores and for
 * non-drafts, rebuilt gift and supply lines, and a kept stairs floor.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static ZendeVio.Tests.Web.OrderFlow;

namespace ZendeVio.Tests.Web;

/// <summary> Store staff edit or cancel a draft order (GetOrder, GetProduct, CalculateOrder, UpdateOrder, DeleteOrder). </summary>
public class OrderDraftTests : IClassFixture<WebFactory>
{
    private readonly WebFactory _web;
    public OrderDraftTests(WebFactory web) => _web = web;

    [Fact]
    public async Task StaffEditTheirDraftOrder()
    {
        var (productId, zip, _) = await NewRentable(stocks: 3, freightage: 400);
        var (staff, store, _) = await NewStaff(_web);
        await TestData.StorePrice(store.Id, productId, 1200, 400); // the store's monthly cost: 600
        // Staff who place an order get a draft, status 210, not a live order.
        var id = (await PlaceOrder(staff, productId, zip))["id"]!.GetValue<long>();

        var order = JsonNode.Parse(await staff.GetStringAsync("/api/Order/GetOrder?id=" + id))!.AsObject();
        Assert.Equal(210, order["enStatus"]!.GetValue<int>());
        var line = order["details"]!["list"]![0]!;
        // All three stocks count as available to the draft's own line.
        Assert.Equal(3, line["availableQty"]!.GetValue<int>());
        // GetProduct, given the order id, reports the same 3 for this draft.
        var product = JsonNode.Parse(await staff.GetStringAsync($"/api/Order/GetProduct?pid={productId}&oid={id}"))!;
        Assert.Equal(3, product["availableQty"]!.GetValue<int>());

        line["qty"] = 2;
        order["tenantName"] = "Edited";
        // CalculateOrder takes the edited form and returns the recalculated order.
        var calc = await staff.PostAsJsonAsync("/api/Order/CalculateOrder", order);
        var calcBody = await calc.Content.ReadAsStringAsync();
        Assert.True(calc.IsSuccessStatusCode, calcBody);
        // The freightage stays 400 with qty 2; it is not doubled.
        Assert.Equal(400m, JsonNode.Parse(calcBody)!["details"]!["list"]![0]!["deliveryFreightage"]!.GetValue<decimal>());

        var r = await staff.PatchAsJsonAsync("/api/Order/UpdateOrder", order);
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
        using var db = TestDb.Context();
        Assert.Equal("Edited", (await db.OrderMain.SingleAsync(o => o.Id == id)).TenantName);
        var saved = await db.OrderDetail.SingleAsync(d => d.OrderId == id && d.DeleteDatetime == null);
        // Qty 2 with a cost of 600, the store's monthly cost noted above, so the cost is not
        // multiplied by qty.
        Assert.Equal((2, 600), (saved.Qty, saved.Cost));
    }

    [Fact]
    public async Task SwitchingALineToAnotherProductReplacesIt()
    {
        var (productId, zip, freightTypeId) = await NewRentable();
        // A second product on the same freight type, to switch the line to.
        var (otherId, _, _) = await NewRentable(freightTypeId: freightTypeId);
        var (staff, _, _) = await NewStaff(_web);
        var id = (await PlaceOrder(staff, productId, zip))["id"]!.GetValue<long>();

        var order = JsonNode.Parse(await staff.GetStringAsync("/api/Order/GetOrder?id=" + id))!.AsObject();
        order["details"]!["list"]![0]!["productId"] = otherId; // the same line (Id kept), another product
        var r = await staff.PatchAsJsonAsync("/api/Order/UpdateOrder", order);
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
        using var db = TestDb.Context();
        // The live top-level line (parent -1) now carries the other product.
        var main = await db.OrderDetail.SingleAsync(d => d.OrderId == id && d.ParentOrderDetailId == -1 && d.DeleteDatetime == null);
        Assert.Equal(otherId, main.ProductId);
    }

    [Fact]
    public async Task OnlyTheStoresOwnDraftCanBeChangedAndWithinStock()
    {
        var (productId, zip, _) = await NewRentable(stocks: 2);
        var (staff, _, _) = await NewStaff(_web);
        // Staff of a second store, who must be refused on this draft.
        var (otherStaff, _, _) = await NewStaff(_web);
        var id = (await PlaceOrder(staff, productId, zip))["id"]!.GetValue<long>();
        var order = JsonNode.Parse(await staff.GetStringAsync("/api/Order/GetOrder?id=" + id))!.AsObject();

        // A confirmed order of a customer reserves one of the two stocks, so the draft can grow to 1 only.
        var (customer, _) = await _web.NewCustomer();
        var reserving = (await PlaceOrder(customer, productId, zip))["id"]!.GetValue<long>();
        // Confirms the customer's order so its line holds one of the two stocks.
        await SetState(reserving, 300, 300);
        order["details"]!["list"]![0]!["qty"] = 2;
        // Qty 2 needs 2 stocks but only 1 is left, so the update fails.
        Assert.Equal(801, await ErrorCode(await staff.PatchAsJsonAsync("/api/Order/UpdateOrder", order))); // EmptyStock
        Assert.Equal(401, await ErrorCode(await otherStaff.PatchAsJsonAsync("/api/Order/UpdateOrder", order))); // NotAuth
        Assert.Equal(401, await ErrorCode(await otherStaff.DeleteAsync("/api/Order/DeleteOrder?id=" + id)));
        // The same form, pointed at the customer's confirmed order.
        order["id"] = reserving;
        Assert.Equal(401, await ErrorCode(await staff.PatchAsJsonAsync("/api/Order/UpdateOrder", order))); // not a draft of this store
        // After the refused updates, the draft's line still has qty 1.
        using (var db = TestDb.Context())
            Assert.Equal(1, (await db.OrderDetail.SingleAsync(d => d.OrderId == id && d.DeleteDatetime == null)).Qty);

        // Cancelling the draft removes it with its lines and addresses; only a draft (210) can be cancelled.
        Assert.Equal(HttpStatusCode.OK, (await staff.DeleteAsync("/api/Order/DeleteOrder?id=" + id)).StatusCode);
        // A cancelled draft is no longer found, and a second delete also answers 404.
        Assert.Equal(404, await ErrorCode(await staff.GetAsync("/api/Order/GetOrder?id=" + id)));
        Assert.Equal(404, await ErrorCode(await staff.DeleteAsync("/api/Order/DeleteOrder?id=" + id)));
        using (var db = TestDb.Context())
        {
            Assert.False(await db.OrderDetail.AnyAsync(d => d.OrderId == id && d.DeleteDatetime == null));
            Assert.False(await db.OrderAddress.AnyAsync(a => a.OrderId == id && a.DeleteDatetime == null));
        }
        // A draft confirmed to 300 is no longer a draft, so deleting it is refused.
        var confirmed = (await PlaceOrder(staff, productId, zip))["id"]!.GetValue<long>();
        await SetState(confirmed, 300, 300);
        Assert.Equal(401, await ErrorCode(await staff.DeleteAsync("/api/Order/DeleteOrder?id=" + confirmed)));
    }

    [Fact]
    public async Task EditingADraftRebuildsItsGiftsAndSupplies()
    {
        var (mainId, zip, freightTypeId) = await NewRentable(stocks: 3);
        var cat = await TestData.NewCategory();
        var gift = await TestData.NewProduct(cat.Id, freightTypeId, monthly: 0, weekly: 0);
        var supply = await TestData.NewProduct(cat.Id, freightTypeId, monthly: 200, weekly: 60);
        // Five of each, so the gift can follow a main quantity of 2.
        await TestData.NewStocks(gift.Id, 5);
        await TestData.NewStocks(supply.Id, 5);
        await TestData.Relate(mainId, gift.Id, 100);
        await TestData.Relate(mainId, supply.Id, 200);
        var (staff, _, _) = await NewStaff(_web);
        var start = DateTime.Today.AddDays(2);
        var r = await staff.PostAsJsonAsync("/api/Cart/AddToCart", new
        {
            productId = mainId, enPeriodType = 200, buyQty = 1, startDate = start, endDate = start.AddMonths(1).AddDays(-1),
            ltSupplies = new[] { new { productId = supply.Id, buyQty = 1, categoryId = cat.Id } },
        });
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
        // Staff turn the cart into a draft holding the supply and the related gift.
        r = await Create(staff, await Checkout(staff, zip));
        var id = JsonNode.Parse(await r.Content.ReadAsStringAsync())!["id"]!.GetValue<long>();

        var order = JsonNode.Parse(await staff.GetStringAsync("/api/Order/GetOrder?id=" + id))!.AsObject();
        var line = order["details"]!["list"]![0]!;
        // Only the main line's qty is changed in the form.
        line["qty"] = 2;
        r = await staff.PatchAsJsonAsync("/api/Order/UpdateOrder", order);
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
        using var db = TestDb.Context();
        var lines = await db.OrderDetail.Where(d => d.OrderId == id && d.DeleteDatetime == null).ToListAsync();
        var main = lines.Single(d => d.ProductId == mainId);
        Assert.Equal(2, main.Qty);
        // The gift's quantity follows the main line's 2, and the gift hangs under the live main
        // line's id.
        Assert.Equal((main.Id, 2), lines.Where(d => d.ProductId == gift.Id).Select(d => (d.ParentOrderDetailId, d.Qty)).Single());
        // The supply is again under the main line.
        Assert.Equal(main.Id, lines.Single(d => d.ProductId == supply.Id).ParentOrderDetailId);
    }

    [Fact]
    public async Task AnEditKeepsTheStairsFloorOfACareBedDelivery()
    {
        var (productId, zip, _) = await NewRentable(freightTypeId: await TestData.BedFreightTypeId());
        // A random floor gets its own FloorFee row, so no other row for the same floor gets in the
        // way.
        var floor = Random.Shared.Next(1000, 1000000);
        await TestData.Add(new ZendeVio.Core.Entities.FloorFee { Floor = floor, Fee = 300 });
        var (staff, _, _) = await NewStaff(_web);
        await AddToCart(staff, productId);
        var info = await Checkout(staff, zip);
        info["delivery"]!["enElevator"] = 200; // 無電梯: carried up the stairs to this floor
        info["delivery"]!["floor"] = floor;
        var r = await Create(staff, info);
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
        var id = JsonNode.Parse(await r.Content.ReadAsStringAsync())!["id"]!.GetValue<long>();

        var order = JsonNode.Parse(await staff.GetStringAsync("/api/Order/GetOrder?id=" + id))!.AsObject();
        // GetOrder returns the stairs floor saved at creation.
        Assert.Equal(floor, order["delivery"]!["floor"]!.GetValue<int>());
        // An unrelated edit; the delivery fields are sent back as GetOrder returned them.
        order["remark"] = "edited";
        r = await staff.PatchAsJsonAsync("/api/Order/UpdateOrder", order);
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
        using var db = TestDb.Context();
        var address = await db.OrderAddress.SingleAsync(a => a.OrderId == id && a.EN_Type == 100 && a.DeleteDatetime == null);
        Assert.Equal((200, floor), (address.EN_Elevator, address.Floor));
        // The floor fee of 300 for that floor is on the live line after the edit.
        Assert.Equal(300m, (await db.OrderDetail.SingleAsync(d => d.OrderId == id && d.DeleteDatetime == null)).DeliveryFloorFee);
    }
}
