/*
 * Drives the store endpoints of the running web app through WebFactory's client and checks their
 * JSON against rows written straight to the test database. The first test seeds a market with one
 * open and one closed store, then reads markets, stores and the store QR code, decoding the
 * returned PNG back to text. The second test uses StoreOrder to build orders at a store, each with
 * a main stock and an attached stock and with chosen order and stock statuses. It then checks
 * which stocks the display, renting and to-ship lists return and how they are grouped. Each test
 * makes its own shop, so its assertions are scoped to its own store.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SkiaSharp;
using Xunit;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using ZendeVio.Infrastructure.Data.Repositories;
using Store = ZendeVio.Core.Entities.Store;

namespace ZendeVio.Tests.Web;

/// <summary> Markets and stores, the store QR code, display and renting stock lists and groups, stock to ship. </summary>
public class StoreTests : IClassFixture<WebFactory>
{
    /// <summary>
    /// One factory is shared by all tests of this class through IClassFixture, so every client
    /// talks to the same app and database.
    /// </summary>
    private readonly WebFactory _web;
    public StoreTests(WebFactory web) => _web = web;

    private static JsonElement Json(string s) => JsonDocument.Parse(s).RootElement;

    [Fact]
    public async Task MarketsStoresAndTheStoresQrCode()
    {
        var (market, store, _) = await TestData.NewShop();
        // Second store in the same market; it is closed below so that the store list and GetStore
        // must leave it out.
        var closed = await TestData.NewStore(market.Id);
        using (var db = TestDb.Context())
        {
            var repo = new EFRepository<Store>(db);
            var row = await repo.GetByKeyAsync(closed.Id);
            // Status 0 is the value the assertions below treat as a store no longer listed or
            // readable.
            row.Status = 0;
            await repo.SaveChangeAsync();
        }
        var client = _web.CreateClient();
        Assert.Contains(Json(await client.GetStringAsync("/api/Store/GetMarketList")).EnumerateArray(), m => m.GetProperty("id").GetInt64() == market.Id);
        Assert.Equal(market.Name, Json(await client.GetStringAsync($"/api/Store/GetMarket?marketId={market.Id}")).GetProperty("name").GetString());
        // The market's store list must hold exactly the open store, proving the closed one is
        // filtered out.
        Assert.Equal(new[] { store.Id }, Json(await client.GetStringAsync($"/api/Store/GetMarketStoreList?marketId={market.Id}")).EnumerateArray().Select(s => s.GetProperty("id").GetInt64()));
        var one = Json(await client.GetStringAsync($"/api/Store/GetStore?storeId={store.Id}"));
        Assert.Equal(market.Name, one.GetProperty("marketName").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"/api/Store/GetStore?storeId={closed.Id}")).StatusCode);

        var qr = Json(await client.GetStringAsync($"/api/Store/GetByQRCode?id={store.Id}&size=4&drawQuietZones=true"));
        var url = qr.GetProperty("url").GetString();
        // The link must end with the code StoreHelper builds from the store id and its
        // ReferrerCode.
        Assert.EndsWith("storeref/" + StoreHelper.GetReferrerCodeEncode(store.Id, store.ReferrerCode), url);
        var png = qr.GetProperty("png").GetString();
        Assert.StartsWith("data:image/png;base64, ", png);
        // Splitting on ", " takes the base64 part after the prefix checked above, including its
        // space.
        using var image = SKBitmap.Decode(Convert.FromBase64String(png.Split(", ")[1]));
        // Each pixel is averaged to one grey byte, e.g. pure white gives 255 and pure black 0, so
        // ZXing can read the image as Gray8 luminance.
        var pixels = image.Pixels.Select(p => (byte)((p.Red + p.Green + p.Blue) / 3)).ToArray();
        var read = new ZXing.QrCode.QRCodeReader().decode(new ZXing.BinaryBitmap(new ZXing.Common.HybridBinarizer(
            new ZXing.RGBLuminanceSource(pixels, image.Width, image.Height, ZXing.RGBLuminanceSource.BitmapFormat.Gray8))));
        // The decoded QR text must equal the returned url, proving the image encodes that link.
        Assert.Equal(url, read.Text);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/Store/GetByQRCode?id=-5&size=4&drawQuietZones=true")).StatusCode);
    }

    /// <summary> A store's display order (門市展示) of main with supply attached, each with one stock at the store. </summary>
    private static async Task<(Stock main, Stock attached)> StoreOrder(Store store, User staff, ProductMain main, ProductMain supply, int detailStatus, short stockStatus, long? seatWidthAttrId = null)
    {
        // The order belongs to the store through OwnerStoreId and takes detailStatus, so one
        // argument sets whether the order and both details count as open or finished.
        var order = await TestData.Add(new OrderMain
        {
            OrderNum = TestData.Unique("R"), EN_Type = 100, UserId = staff.Id, TenantName = store.Name, TenantMobile = "0911000000", EN_RentedFor = 200,
            EN_PayMethod = 500, EN_ShippingMethod = 9000, EN_ShipPlace = 200, EN_BillType = 100, EN_InvoiceType = 100, EN_Status = detailStatus,
            EN_PaymentStatus = 300, EN_Source = 200, OwnerStoreId = store.Id,
        });
        // Builds a one-unit detail whose rental runs from a month before today to a month after,
        // so it is current whenever the test runs.
        OrderDetail Detail(ProductMain p, long parentProductId, long parentDetailId, int buyType) => new()
        {
            OrderId = order.Id, ProductId = p.Id, ProductName = p.Name, ProductCode = p.ProductCode, FreightTypeId = p.FreightTypeId, EN_PeriodType = 200,
            Qty = 1, ParentProductId = parentProductId, ParentOrderDetailId = parentDetailId, EN_ShipPlace = 200, EN_BuyType = buyType, EN_Status = detailStatus,
            StartDate = DateTime.Today.AddMonths(-1), EndDate = DateTime.Today.AddMonths(1),
        };
        // The main detail has -1 as its parent ids and buy type 100. The supply detail below
        // points at the main product and detail with buy type 300, which ties the attached stock
        // to its main.
        var mainDetail = Detail(main, -1, -1, 100);
        // Only the wheelchair case passes a seat width; it stays null otherwise.
        mainDetail.SeatWidthAttrId = seatWidthAttrId;
        await TestData.Add(mainDetail);
        var supplyDetail = await TestData.Add(Detail(supply, main.Id, mainDetail.Id, 300));
        var mainStock = (await TestData.NewStocks(main.Id, 1, stockStatus, store.Id, seatWidthAttrId))[0];
        var supplyStock = (await TestData.NewStocks(supply.Id, 1, stockStatus, store.Id))[0];
        foreach (var (stock, detail) in new[] { (mainStock, mainDetail), (supplyStock, supplyDetail) })
        {
            (stock.OrderMainId, stock.OrderDetailId) = (order.Id, detail.Id);
            await TestData.Add(new OrderDetailStock { OrderDetailId = detail.Id, StockId = stock.Id, RefOrderMainId = order.Id });
        }
        using var db = TestDb.Context();
        // Writes both stocks' order links in one call and returns the same updated objects to the
        // caller.
        await new EFRepository<Stock>(db).UpdateRangeAsync(new[] { mainStock, supplyStock }, 1);
        return (mainStock, supplyStock);
    }

    [Fact]
    public async Task DisplayAndRentingStockListsGroupsAndStockToShip()
    {
        var (_, store, staff) = await TestData.NewShop();
        var category = await TestData.NewCategory();
        var freightType = await TestData.NewFreightType();
        async Task<ProductMain> Product(string name) => await TestData.NewProduct(category.Id, freightType.Id, name: name + TestData.Unique(""));
        // Names start A, B, C, S plus a unique suffix, so sorting by name orders them shown,
        // rented, done, supply, which the paging asserts rely on.
        var (shown, rented, done, supply) = (await Product("A"), await Product("B"), await Product("C"), await Product("S"));
        // shown and rented sit on open orders (700) with stock status 900 and 400; done sits on a
        // finished order (9999). Supply is attached to all three, giving the store three supply
        // stocks.
        var (shownStock, shownSupply) = await StoreOrder(store, staff, shown, supply, 700, 900);
        var (rentedStock, _) = await StoreOrder(store, staff, rented, supply, 700, 400);
        var (doneStock, doneSupply) = await StoreOrder(store, staff, done, supply, 9999, 900);

        var client = await OrderFlow.SignIn(_web, staff.Username);
        // Posts the paging body for the shop's store unless another storeId is given, and fails
        // unless the answer is 200.
        async Task<JsonElement> Post(string action, int page = 1, int size = 10, long? storeId = null)
        {
            var r = await client.PostAsJsonAsync("/api/Store/" + action, new { storeId = storeId ?? store.Id, currentPage = page, pageSize = size });
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            return Json(await r.Content.ReadAsStringAsync());
        }
        static long[] Products(JsonElement page) => page.GetProperty("list").EnumerateArray().Select(p => p.GetProperty("productId").GetInt64()).ToArray();
        // Returns the stocks of the first order entry in the single row for the given product.
        static JsonElement Stocks(JsonElement page, long productId) =>
            page.GetProperty("list").EnumerateArray().Single(p => p.GetProperty("productId").GetInt64() == productId).GetProperty("ltOrders")[0].GetProperty("ltStocks");

        // Every display stock (900) by product name, paged.
        var display = await Post("GetDisplayStockList", 1, 2);
        // Total is 3 rows: shown, done and supply; rented's stock is not 900. With two per page,
        // page 1 holds shown and done, and page 2 holds supply.
        Assert.Equal(3, display.GetProperty("pager").GetProperty("totalRecord").GetInt32());
        Assert.Equal(new[] { shown.Id, done.Id }, Products(display));
        Assert.Equal(new[] { supply.Id }, Products(await Post("GetDisplayStockList", 2, 2)));
        Assert.Equal(shownStock.Id, Stocks(display, shown.Id)[0].GetProperty("id").GetInt64());

        // Groups: main stocks of open orders only, attached stocks under them.
        var groups = await Post("GetDisplayStockGroups");
        // done drops out because its order is finished, and supply because its stocks are
        // attached, not main.
        Assert.Equal(new[] { shown.Id }, Products(groups));
        var attached = Stocks(groups, shown.Id)[0].GetProperty("attachedStocks");
        Assert.Equal(new[] { shownSupply.Id }, attached.EnumerateArray().Select(a => a.GetProperty("id").GetInt64()));

        // Both stocks with status 400 appear, rented's and its supply's; OrderBy puts supply last
        // (false sorts before true), so the server's order does not matter.
        Assert.Equal(new[] { rented.Id, supply.Id }, Products(await Post("GetRentingStockList")).OrderBy(id => id == supply.Id));
        var renting = await Post("GetRentingStockGroups");
        Assert.Equal(new[] { rented.Id }, Products(renting));
        Assert.Equal(rentedStock.Id, Stocks(renting, rented.Id)[0].GetProperty("id").GetInt64());

        // To ship: stock of the store's finished orders, still at the store; a stock of the same product on no order is skipped.
        await TestData.NewStocks(done.Id, 1, 900, store.Id);
        var ship = Json(await client.GetStringAsync("/api/Store/GetStockListForShip")).EnumerateArray().ToList();
        var item = ship.Single(s => s.GetProperty("productId").GetInt64() == done.Id).GetProperty("ltStocks").EnumerateArray().Single();
        Assert.Equal(doneStock.Id, item.GetProperty("id").GetInt64());
        // The main stock's entry lists the ids of its attached stocks.
        Assert.Equal(new[] { doneSupply.Id }, item.GetProperty("attachedStockIds").EnumerateArray().Select(a => a.GetInt64()));
        Assert.DoesNotContain(ship, s => s.GetProperty("productId").GetInt64() == shown.Id);

        // Wheelchairs are grouped by seat width instead of by order.
        var (_, chairStore, chairStaff) = await TestData.NewShop();
        var chair = await TestData.NewProduct(await TestData.WheelchairCategoryId(), freightType.Id);
        var width = await TestData.NewSeatWidth();
        var (chairStock, _) = await StoreOrder(chairStore, chairStaff, chair, supply, 700, 900, width.Id);
        var chairRow = (await Post("GetDisplayStockGroups", storeId: chairStore.Id)).GetProperty("list").EnumerateArray().Single();
        // A wheelchair row has no order list of its own; its orders sit under each seat width.
        Assert.Equal(JsonValueKind.Null, chairRow.GetProperty("ltOrders").ValueKind);
        var widthRow = chairRow.GetProperty("ltSeatWidthAttrs").EnumerateArray().Single();
        Assert.Equal(width.Id, widthRow.GetProperty("id").GetInt64());
        Assert.Equal(chairStock.Id, widthRow.GetProperty("ltOrders")[0].GetProperty("ltStocks")[0].GetProperty("id").GetInt64());

        var (customer, _) = await _web.NewCustomer();
        // A customer who is not store staff gets 204 with no body.
        Assert.Equal(HttpStatusCode.NoContent, (await customer.GetAsync("/api/Store/GetStockListForShip")).StatusCode);
    }
}
