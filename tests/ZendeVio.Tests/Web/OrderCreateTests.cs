/*
 * Places rental orders through Order/Create with the OrderFlow helpers, then reads the written
 * rows back through a new TestDb context. Checkout returns the order form as a JsonObject, and
 * tests change fields in it before posting it to Create. Each refusal is thus tied to one changed
 * field and to the error code that ErrorCode reads. SetState and Update move an order or a stock
 * directly to the state a later step expects, as the back office would. The tests cover the
 * status, source and cost set by user type, stock held by confirmed orders, refusals that write
 * nothing, care-bed floors, renting out a store's display stock, seat-width allotment, and gift
 * and supply lines.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Xunit;
using ZendeVio.Core.Entities;
using static ZendeVio.Tests.Web.OrderFlow;

namespace ZendeVio.Tests.Web;

/// <summary> Place a rental order from the cart (Order/Create). </summary>
public class OrderCreateTests : IClassFixture<WebFactory>
{
    private readonly WebFactory _web;
    public OrderCreateTests(WebFactory web) => _web = web;

    [Fact]
    public async Task CustomerPlacesAnOrderFromTheCart()
    {
        // Two stocks and a freightage of 500 on the rentable product; the zip goes into the
        // delivery address at checkout.
        var (productId, zip, _) = await NewRentable(stocks: 2, freightage: 500);
        var (client, _) = await _web.NewCustomer();
        var order = await PlaceOrder(client, productId, zip, qty: 2);
        var id = order["id"]!.GetValue<long>();

        using var db = TestDb.Context();
        var main = await db.OrderMain.SingleAsync(o => o.Id == id);
        // A plain customer's order starts at 100 for status, payment status and source, with
        // shipping method 200.
        Assert.Equal((100, 100, 100, 200), (main.EN_Status, main.EN_PaymentStatus, main.EN_Source, main.EN_ShippingMethod));
        Assert.False(string.IsNullOrEmpty(main.OrderNum));
        var detail = await db.OrderDetail.SingleAsync(o => o.OrderId == id);
        // The freightage is stored as given, 500, and is not multiplied by the quantity of 2.
        Assert.Equal((productId, 2, 1000, 500m), (detail.ProductId, detail.Qty, detail.UnitPrice, detail.DeliveryFreightage));
        Assert.Contains(await db.OrderAddress.Where(a => a.OrderId == id).Select(a => a.EN_Type).ToListAsync(), t => t == 100);
        // A successful order empties the cart.
        Assert.Equal("0", await client.GetStringAsync("/api/Cart/GetCartItemsQty"));
    }

    [Theory]
    [InlineData((short)100, 100, 100)]   // customer: an inquiry of their own
    [InlineData((short)300, 100, 300)]   // store-referred customer: source 300, cost 10% of the rent
    [InlineData((short)200, 210, 200)]   // store staff: a draft of their store, at the product cost
    public async Task StatusAndSourceFollowTheUserType(short type, int status, int source)
    {
        var (productId, zip, _) = await NewRentable();
        var (_, store, _) = await TestData.NewShop();
        // A user of the given type tied to the new store, so type 200 acts as that store's staff.
        var user = await TestData.NewUser(type, store.Id);
        var client = await SignIn(_web, user.Username);
        var id = (await PlaceOrder(client, productId, zip))["id"]!.GetValue<long>();

        using var db = TestDb.Context();
        var main = await db.OrderMain.SingleAsync(o => o.Id == id);
        Assert.Equal((status, source), (main.EN_Status, main.EN_Source));
        // Staff orders take the staff username as email; the others keep the email the checkout
        // form carries.
        Assert.Equal(type == 200 ? user.Username : "t@example.test", main.Email);
        // Line cost by type: 300 gets 10% of the 1000 rent, which is 100; staff get 500; a
        // customer's own order gets 0.
        Assert.Equal(type == 300 ? 100 : type == 200 ? 500 : 0, (await db.OrderDetail.SingleAsync(d => d.OrderId == id)).Cost);
    }

    [Fact]
    public async Task AnOrderReservesTheStockItTakes()
    {
        var (productId, zip, _) = await NewRentable(stocks: 1);
        var (first, _) = await _web.NewCustomer();
        var id = (await PlaceOrder(first, productId, zip))["id"]!.GetValue<long>();
        await SetState(id, 300, 300); // the back-office confirms it: 待出貨 lines reserve their stock

        // The one stock is reserved by the first order: a second customer's order is refused and keeps the cart.
        var (second, _) = await _web.NewCustomer();
        await AddToCart(second, productId);
        var r = await Create(second, await Checkout(second, zip));
        // The refusal body is read as an object, and the check passes if any property's text holds
        // the shortage message.
        var refusal = JsonNode.Parse(await r.Content.ReadAsStringAsync())!.AsObject();
        Assert.Contains(refusal, kv => kv.Value?.ToString().Contains("需 1，可配 0") == true);
        Assert.Equal(801, await ErrorCode(r)); // EmptyStock
        // The refused order leaves the cart as it was.
        Assert.Equal("1", await second.GetStringAsync("/api/Cart/GetCartItemsQty"));
        using var db = TestDb.Context();
        // Only the first order's line exists for this product.
        Assert.Equal(1, await db.OrderDetail.CountAsync(d => d.ProductId == productId));
    }

    [Fact]
    public async Task InvalidOrdersAreRefusedAndNothingIsWritten()
    {
        var (productId, zip, _) = await NewRentable();
        var (client, _) = await _web.NewCustomer();
        await AddToCart(client, productId);
        // Each case spoils one field of a fresh form and names the error code Create must answer
        // with.
        var cases = new (Action<JsonObject> spoil, int code)[]
        {
            (o => o["ltCartItems"] = new JsonArray(), 800),            // EmptyCart
            (o => o["enRentedFor"] = 200, 847),                         // InvalidRentedFor: only store staff order for display
            (o => o["tenantName"] = " ", 802),                          // EmptyTenant
            (o => o["enPayMethod"] = 200, 470),                         // InvalidParameter: pay method outside 100/300/500
            (o => o["enShippingMethod"] = 100, 846),                    // InvalidShippingMethod: store pick-up is for staff
            (o => o["invoice"]!["mobileBarcode"] = "", 857),            // EmptyMobileBarcode for an e-invoice
        };
        foreach (var (spoil, code) in cases)
        {
            // A new form each round, so a spoiled field never carries over into the next case.
            var info = await Checkout(client, zip);
            spoil(info);
            Assert.Equal(code, await ErrorCode(await Create(client, info)));
        }
        Assert.Equal("1", await client.GetStringAsync("/api/Cart/GetCartItemsQty"));
        using var db = TestDb.Context();
        // None of the six refusals wrote a line for this product.
        Assert.False(await db.OrderDetail.AnyAsync(d => d.ProductId == productId));
    }

    [Fact]
    public async Task CareBedsDeliveredHomeNeedTheElevatorOrFloor()
    {
        // The care-bed freight type makes a home delivery need either an elevator choice or a
        // floor.
        var (productId, zip, _) = await NewRentable(freightTypeId: await TestData.BedFreightTypeId());
        var (client, _) = await _web.NewCustomer();
        await AddToCart(client, productId);
        var info = await Checkout(client, zip);
        Assert.Equal(869, await ErrorCode(await Create(client, info))); // EmptyFloor: neither chosen

        info["delivery"]!["enElevator"] = 100; // 有電梯
        var r = await Create(client, info);
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
        var id = JsonNode.Parse(await r.Content.ReadAsStringAsync())!["id"]!.GetValue<long>();
        using var db = TestDb.Context();
        var address = await db.OrderAddress.SingleAsync(a => a.OrderId == id && a.EN_Type == 100);
        // With an elevator chosen, the floor is stored as -1.
        Assert.Equal((100, -1), (address.EN_Elevator, address.Floor));
    }

    /// <summary> Store staff rent out one display stock of their store to a customer, shipped from the store. </summary>
    private static async Task<long> RentOutDisplayStock(HttpClient staff, long storeId, long productId, string zip, Stock stock)
    {
        await AddToCart(staff, productId);
        var info = await Checkout(staff, zip);
        // Ship place 200, shipping method 100 and the store as the delivery point, a pick-up that
        // only staff may choose.
        info["enShipPlace"] = 200; info["enShippingMethod"] = 100; info["delivery"]!["storeId"] = storeId;
        // Pins the cart's first line to this one stock by its id and property number.
        info["ltCartItems"]![0]!["stocks"] = new JsonArray(new JsonObject { ["id"] = stock.Id, ["propertyNo"] = stock.PropertyNo });
        var r = await Create(staff, info);
        var body = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, body);
        return JsonNode.Parse(body)!["id"]!.GetValue<long>();
    }

    [Fact]
    public async Task RentingOutDisplayStockShipsItFromTheStoreAndConvertsTheDisplayOrder()
    {
        var (productId, zip, _) = await NewRentable(stocks: 2);
        var (staff, store, _) = await NewStaff(_web);
        // A display order of two, shipped by the back-office: the stocks stand at the store, linked to its line.
        await AddToCart(staff, productId, qty: 2);
        var info = await Checkout(staff, zip);
        // enRentedFor 200 makes this a display order, which only store staff may place.
        info["enRentedFor"] = 200;
        var display = JsonNode.Parse(await (await Create(staff, info)).Content.ReadAsStringAsync())!["id"]!.GetValue<long>();
        using (var db = TestDb.Context())
        {
            var main = await db.OrderMain.SingleAsync(o => o.Id == display);
            Assert.Equal((210, 9000), (main.EN_Status, main.EN_ShippingMethod)); // a draft, to be shown at the store
        }
        // Sets the display order to 700, as the back office does on shipping; the display line
        // then also stands at 700.
        await SetState(display, 700, 700);
        List<Stock> stocks;
        long displayLine;
        using (var db = TestDb.Context())
        {
            var line = await db.OrderDetail.SingleAsync(d => d.OrderId == display);
            Assert.Equal((0, ZendeVio.Core.Enums.OrderDetail.PermanentEndDate), (line.UnitPrice, line.EndDate)); // a display costs nothing, for good
            displayLine = line.Id;
            // Ordered by id so stocks[0] and stocks[1] stay fixed for the two rentals below.
            stocks = await db.Stock.Where(s => s.ProductId == productId).OrderBy(s => s.Id).ToListAsync();
        }
        foreach (var s in stocks)
        {
            // Puts each stock at the store with status 900 under the display order and links it to
            // the display line, as the shipment would.
            await Update<Stock>(s.Id, x => { x.StoreId = store.Id; x.Status = 900; x.OrderMainId = display; });
            await TestData.Add(new OrderDetailStock { OrderDetailId = displayLine, StockId = s.Id, RefOrderMainId = display });
        }

        var rental = await RentOutDisplayStock(staff, store.Id, productId, zip, stocks[0]);
        using (var db = TestDb.Context())
        {
            var line = await db.OrderDetail.SingleAsync(d => d.OrderId == rental);
            // The rental ships from the store (200) by method 100, and its line is already at 700.
            Assert.Equal((200, 100, 700), ((await db.OrderMain.SingleAsync(o => o.Id == rental)).EN_ShipPlace, (await db.OrderMain.SingleAsync(o => o.Id == rental)).EN_ShippingMethod, line.EN_Status));
            // Create also wrote a transfer slip for the rental, with a detail row for its line.
            var transfer = await db.TransferMain.SingleAsync(t => t.OrderMainId == rental);
            Assert.True(await db.TransferDetail.AnyAsync(t => t.TransferId == transfer.Id && t.OrderDetailId == line.Id));
            // The stock's link to the rental line keeps the display order as RefOrderMainId.
            Assert.Equal(display, (await db.OrderDetailStock.SingleAsync(o => o.OrderDetailId == line.Id && o.StockId == stocks[0].Id)).RefOrderMainId);
            Assert.Equal(store.Id, (await db.OrderAddress.SingleAsync(a => a.OrderId == rental && a.EN_Type == 100)).StoreId); // picked up at the store
            var rented = await db.Stock.SingleAsync(s => s.Id == stocks[0].Id);
            Assert.Equal((400, rental, line.Id), (rented.Status, rented.OrderMainId ?? 0, rented.OrderDetailId ?? 0)); // 出租中
            Assert.True(await db.StockLog.AnyAsync(l => l.StockId == stocks[0].Id && l.Status == 400 && l.OrderMainId == rental));
            // The display line splits: the rented unit goes on a closed line of its own, the other stays on display.
            var displayLines = await db.OrderDetail.Where(d => d.OrderId == display && d.DeleteDatetime == null).OrderBy(d => d.Id).ToListAsync();
            // Qty 1 at 700 stays on display; qty 1 at 9999 is the closed line of the rented unit.
            Assert.Equal(new[] { (1, 700), (1, 9999) }, displayLines.Select(d => (d.Qty, d.EN_Status)));
            // The closed line points back to the original display line and ends on the rental's
            // start date.
            Assert.Equal((displayLine, line.StartDate), (displayLines[1].OriginalId, displayLines[1].EndDate));
            Assert.True(await db.OrderDetailStock.AnyAsync(o => o.OrderDetailId == displayLines[1].Id && o.StockId == stocks[0].Id));
            // With one unit still shown, the display order itself stays at 700.
            Assert.Equal(700, (await db.OrderMain.SingleAsync(o => o.Id == display)).EN_Status);
        }
        // The order's transfer slip prints.
        var slip = Assert.Single(JsonNode.Parse(await staff.GetStringAsync("/api/Order/GetPrint?orderId=" + rental))!.AsArray())!;
        // GetPrint returns one slip, the rental's.
        Assert.Equal(rental, slip["orderMainId"]!.GetValue<long>());

        // Renting out the last display stock closes the display order.
        await RentOutDisplayStock(staff, store.Id, productId, zip, stocks[1]);
        using (var db = TestDb.Context())
        {
            // After the second rental every live display line is closed.
            Assert.All(await db.OrderDetail.Where(d => d.OrderId == display && d.DeleteDatetime == null).ToListAsync(), d => Assert.Equal(9999, d.EN_Status));
            var main = await db.OrderMain.SingleAsync(o => o.Id == display);
            Assert.Equal(9999, main.EN_Status);
            // The closed display order's remark carries the conversion text.
            Assert.Contains("門市展示轉客人租用", main.Remark);
        }
    }

    [Fact]
    public async Task StockOfASeatWidthIsNotPromisedAgainToALineWithoutOne()
    {
        var (productId, zip, _) = await NewRentable(stocks: 0);
        var (a, b) = (await TestData.NewSeatWidth(), await TestData.NewSeatWidth());
        await TestData.NewStocks(productId, 2, seatWidthAttrId: a.Id);
        await TestData.NewStocks(productId, 1, seatWidthAttrId: b.Id);
        var (client, _) = await _web.NewCustomer();
        var start = DateTime.Today.AddDays(2);
        // First cart line: width A, qty 2, period 200 over a one-month span starting in two days.
        var r = await client.PostAsJsonAsync("/api/Cart/AddToCart", new { productId, enPeriodType = 200, buyQty = 2, startDate = start, endDate = start.AddMonths(1).AddDays(-1), seatWidthAttrId = a.Id });
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
        // Second line of the same product, with no width and qty 2.
        await AddToCart(client, productId, qty: 2);
        // Width A x2 takes both A stocks; the line of any width x2 has only the B stock left: 4 wanted of 3.
        Assert.Equal(801, await ErrorCode(await Create(client, await Checkout(client, zip)))); // EmptyStock
    }

    [Fact]
    public async Task GiftsAndSuppliesBecomeLinesUnderTheMainLine()
    {
        var (mainId, zip, freightTypeId) = await NewRentable(stocks: 1);
        var cat = await TestData.NewCategory();
        // The gift has both prices at 0; the supply costs 200 monthly and 60 weekly.
        var gift = await TestData.NewProduct(cat.Id, freightTypeId, monthly: 0, weekly: 0);
        var supply = await TestData.NewProduct(cat.Id, freightTypeId, monthly: 200, weekly: 60);
        await TestData.NewStocks(gift.Id, 2);
        await TestData.NewStocks(supply.Id, 2);
        await TestData.Relate(mainId, gift.Id, 100);
        await TestData.Relate(mainId, supply.Id, 200);
        var (client, _) = await _web.NewCustomer();
        var start = DateTime.Today.AddDays(2);
        // Only the supply is sent with the cart item; the gift still becomes a line, taken from
        // the product's relation.
        var r = await client.PostAsJsonAsync("/api/Cart/AddToCart", new
        {
            productId = mainId, enPeriodType = 200, buyQty = 1, startDate = start, endDate = start.AddMonths(1).AddDays(-1),
            ltSupplies = new[] { new { productId = supply.Id, buyQty = 1, categoryId = cat.Id } },
        });
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
        var info = await Checkout(client, zip);
        r = await Create(client, info);
        var body = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, body);
        var id = JsonNode.Parse(body)!["id"]!.GetValue<long>();

        using var db = TestDb.Context();
        var lines = await db.OrderDetail.Where(d => d.OrderId == id).ToListAsync();
        var main = lines.Single(d => d.ProductId == mainId);
        // The main line has buy type 100 and -1 as its parent, marking it top-level.
        Assert.Equal((100, -1L), (main.EN_BuyType, main.ParentOrderDetailId));
        var g = lines.Single(d => d.ProductId == gift.Id);
        var s = lines.Single(d => d.ProductId == supply.Id);
        Assert.Equal((200, main.Id, mainId, 1), (g.EN_BuyType, g.ParentOrderDetailId, g.ParentProductId, g.Qty));
        // The supply line is buy type 300 under the main line, priced at 200, its monthly price,
        // for period 200.
        Assert.Equal((300, main.Id, 200, 1), (s.EN_BuyType, s.ParentOrderDetailId, s.UnitPrice, s.Qty));
        // SingleOrder nests gifts and supplies under their main line, so a single top-level entry
        // comes back.
        var one = JsonNode.Parse(await client.GetStringAsync("/api/Order/SingleOrder?id=" + id))!["details"]!["list"]!.AsArray();
        var top = Assert.Single(one)!;
        Assert.Equal(gift.Id, top["ltGifts"]![0]!["productId"]!.GetValue<long>());
        Assert.Equal(supply.Id, top["ltSupplies"]![0]!["productId"]!.GetValue<long>());
    }
}
