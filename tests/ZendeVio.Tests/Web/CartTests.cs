/*
 * Covers the storefront cart API: adding lines with their gifts, supplies, additions and bundles,
 * merging and replacing lines, deleting them, and pricing delivery through Calculate. Each test
 * builds products, stock, freight areas and floor fees directly through TestData, then acts as a
 * customer or as store staff through web clients. Calculate sends back the cart info just read
 * from GetCartInfo with shipping and delivery fields filled in. Rents, freight and floor fees are
 * taken from the user's store, then its market, then the head-office tables.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;
using ZendeVio.Core.Entities;

namespace ZendeVio.Tests.Web;

/// <summary> Cart: add, view, delete, count, calculate with freight and floor fees, floor fee list. </summary>
public class CartTests : IClassFixture<WebFactory>
{
    private readonly WebFactory _web;
    public CartTests(WebFactory web) => _web = web;

    /// <summary>
    /// Two days ahead, so lines start in the future unless a test passes its own start.
    /// </summary>
    private static readonly DateTime Start = DateTime.Today.AddDays(2);

    /// <summary>
    /// Builds an AddToCart line of period type 200 that runs one month less a day from its start.
    /// </summary>
    private static object Line(long productId, int qty, object[] supplies = null, object[] additions = null, long? seatWidthAttrId = null, long? editCartId = null, DateTime? start = null) =>
        new { productId, enPeriodType = 200, buyQty = qty, startDate = start ?? Start, endDate = (start ?? Start).AddMonths(1).AddDays(-1), ltSupplies = supplies, ltAdditions = additions, seatWidthAttrId, editCartId };

    private static async Task<HttpResponseMessage> Add(HttpClient client, object line) => await client.PostAsJsonAsync("/api/Cart/AddToCart", line);

    private static async Task<JsonObject> Info(HttpClient client) => JsonNode.Parse(await client.GetStringAsync("/api/Cart/GetCartInfo"))!.AsObject();

    /// <summary>
    /// Edits the GetCartInfo JSON in place with shipping method 200 and the delivery zip code,
    /// elevator and floor. It then asserts success, with the response body as the failure message.
    /// </summary>
    private static async Task<JsonObject> Calculate(HttpClient client, string zip, int elevator, int floor)
    {
        var info = await Info(client);
        info["enShippingMethod"] = 200;
        info["delivery"]!["zipCode"] = zip;
        info["delivery"]!["enElevator"] = elevator;
        info["delivery"]!["floor"] = floor;
        var r = await client.PostAsJsonAsync("/api/Cart/Calculate", info);
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
        return JsonNode.Parse(await r.Content.ReadAsStringAsync())!.AsObject();
    }

    /// <summary>
    /// A random floor from 100 to 99999 keeps each test's FloorFee row apart from other tests'
    /// floors on most runs.
    /// </summary>
    private static int Floor() => Random.Shared.Next(100, 100000);

    [Fact]
    public async Task CustomerFillsViewsCalculatesAndEmptiesTheCart()
    {
        var bed = await TestData.BedFreightTypeId();
        var other = await TestData.NewFreightType();
        var category = await TestData.NewCategory();
        var bedProduct = await TestData.NewProduct(category.Id, bed, monthly: 1000);
        // The gift has no monthly rent, the supply has 50 and the addition 70. Relation types 100,
        // 200 and 300 attach them to the bed in that order.
        var (gift, supply, addition) = (await TestData.NewProduct(category.Id, other.Id), await TestData.NewProduct(category.Id, other.Id, monthly: 50), await TestData.NewProduct(category.Id, other.Id, monthly: 70));
        await TestData.Relate(bedProduct.Id, gift.Id, 100);
        await TestData.Relate(bedProduct.Id, supply.Id, 200);
        await TestData.Relate(bedProduct.Id, addition.Id, 300);
        foreach (var p in new[] { bedProduct, gift, supply, addition }) await TestData.NewStocks(p.Id, 5);
        var zip = TestData.NewZip();
        // The bed's freight area charges 500 for this zip, and the other freight type is charged
        // 200 in the same area.
        var area = await TestData.NewFreightArea(bed, 500, zip);
        await TestData.Add(new Freight { TypeId = other.Id, AreaId = area.Id, Freightage = 200 });
        var floor = Floor();
        await TestData.Add(new FloorFee { Floor = floor, Fee = 300 });

        var (client, _) = await _web.NewCustomer();
        // Two beds, each with one supply and one addition.
        Assert.Equal(HttpStatusCode.OK, (await Add(client, Line(bedProduct.Id, 2, new object[] { new { productId = supply.Id, buyQty = 2 } }, new object[] { new { productId = addition.Id, buyQty = 2 } }))).StatusCode);
        // The same line again (same dates, same per-unit supplies and additions) is merged.
        Assert.Equal(HttpStatusCode.OK, (await Add(client, Line(bedProduct.Id, 1, new object[] { new { productId = supply.Id, buyQty = 1 } }, new object[] { new { productId = addition.Id, buyQty = 1 } }))).StatusCode);
        // The merged line counts once.
        Assert.Equal("1", await client.GetStringAsync("/api/Cart/GetCartItemsQty"));

        var item = (await Info(client))["ltCartItems"]!.AsArray().Single()!;
        Assert.Equal(bedProduct.Id, (long)item["productId"]!);
        Assert.Equal(3, (int)item["qty"]!);
        // 3 beds at the monthly 1000.
        Assert.Equal(3000, (int)item["subTotal"]!);
        Assert.Equal(5, (int)item["availableQty"]!);
        int Bought(string list) => (int)item[list]!.AsArray().Single()!["buyQty"]!;
        // Gifts follow the bed quantity like supplies and additions, three of each.
        Assert.Equal((3, 3, 3), (Bought("ltGifts"), Bought("ltSupplies"), Bought("ltAdditions")));
        Assert.Equal(3 * 700, (int)item["additionsTotal"]!);   // bought outright at the SalePrice

        // Home delivery without a lift: the bed pays its delivery and takeback rate and a floor fee each way.
        var calc = await Calculate(client, zip, 200, floor);
        var line = calc["ltCartItems"]!.AsArray().Single()!;
        Assert.Equal((500m, 500m, 300m, 300m), ((decimal)line["deliveryFreightage"]!, (decimal)line["takebackFreightage"]!, (decimal)line["deliveryFloorFee"]!, (decimal)line["takebackFloorFee"]!));
        // Freightage sums both freight legs and both floor fees, 500 + 500 + 300 + 300 = 1600. The
        // floorFee field repeats the 600 of that sum.
        Assert.Equal(1600m, (decimal)calc["freightage"]!);
        Assert.Equal(600m, (decimal)calc["floorFee"]!);
        // The grand total adds the 1600 to the line total once.
        Assert.Equal((decimal)line["total"]! + 1600m, (decimal)calc["total"]!);
        // With elevator 100 the floor fee drops to 0.
        Assert.Equal(0m, (decimal)(await Calculate(client, zip, 100, floor))["floorFee"]!);

        var cartId = (long)item["cartId"]!;
        // Deleting the only line empties the cart.
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/api/Cart/Delete?id={cartId}")).StatusCode);
        Assert.Equal("0", await client.GetStringAsync("/api/Cart/GetCartItemsQty"));
        Assert.Empty((await Info(client))["ltCartItems"]!.AsArray());
    }

    [Fact]
    public async Task PricesFreightAndFloorFeesComeFromTheUsersStoreThenMarketThenHeadOffice()
    {
        var bed = await TestData.BedFreightTypeId();
        var product = await TestData.NewProduct((await TestData.NewCategory()).Id, bed, monthly: 1000);
        await TestData.NewStocks(product.Id, 2);
        var zip = TestData.NewZip();
        var area = await TestData.NewFreightArea(bed, 500, zip);
        var floor = Floor();
        await TestData.Add(new FloorFee { Floor = floor, Fee = 300 });

        // Stores of this market collect freight on delivery (Is_CodFreight), so their totals leave it out.
        var market = await TestData.NewMarket(isCodFreight: 1);
        // Staff of the first store see its own prices. Staff of the second store, which sets none,
        // fall back to the market.
        var ownPrices = await TestData.NewStore(market.Id);
        var staff1 = await TestData.NewUser(200, ownPrices.Id);
        var marketPrices = await TestData.NewStore(market.Id);
        var staff2 = await TestData.NewUser(200, marketPrices.Id);
        // The store's weekly rent of 0 leaves the weekly rent to the market.
        await TestData.StorePrice(ownPrices.Id, product.Id, 800, 0);
        await TestData.MarketPrice(market.Id, product.Id, 900, 250);
        await TestData.StoreFreight(ownPrices.Id, bed, area.Id, 350);
        await TestData.MarketFreight(market.Id, bed, area.Id, 450);
        await TestData.StoreFloorFees(ownPrices.Id, (floor, 111));
        await TestData.MarketFloorFees(market.Id, (floor, 222));

        var (customer, _) = await _web.NewCustomer();
        // Each row holds a client, its expected monthly rent, delivery freight, floor fee, and
        // whether freight is collected on delivery. The customer, in no store, gets the
        // head-office 1000, 500 and 300.
        foreach (var (client, monthly, freight, fee, cod) in new[] { (await OrderFlow.SignIn(_web, staff1.Username), 800, 350m, 111m, true),
                     (await OrderFlow.SignIn(_web, staff2.Username), 900, 450m, 222m, true), (customer, 1000, 500m, 300m, false) })
        {
            Assert.Equal(HttpStatusCode.OK, (await Add(client, Line(product.Id, 1))).StatusCode);
            Assert.Equal(monthly, (int)(await Info(client))["ltCartItems"]![0]!["monthlyCharge"]!);
            var calc = await Calculate(client, zip, 200, floor);
            var line = calc["ltCartItems"]![0]!;
            Assert.Equal((freight, fee), ((decimal)line["deliveryFreightage"]!, (decimal)line["deliveryFloorFee"]!));
            // For the market's stores the total is the line total alone. For the customer it adds
            // both legs of freight and floor fee, 2 × (500 + 300) = 1600.
            Assert.Equal((decimal)line["total"]! + (cod ? 0 : 2 * (freight + fee)), (decimal)calc["total"]!);
            // GetFloorFees lists the same fee this user's Calculate applied.
            var fees = JsonNode.Parse(await client.GetStringAsync("/api/Cart/GetFloorFees"))!.AsArray();
            Assert.Equal(fee, (decimal)fees.Single(f => (int)f!["floor"]! == floor)!["fee"]!);
        }
    }

    [Fact]
    public async Task CartRefusesBadLinesAndEditsReplaceTheLine()
    {
        var bed = await TestData.BedFreightTypeId();
        var category = await TestData.NewCategory();
        var product = await TestData.NewProduct(category.Id, bed);
        var offShelf = await TestData.NewProduct(category.Id, bed, status: 0);
        var chair = await TestData.NewProduct(await TestData.WheelchairCategoryId(), bed);
        var (narrow, wide) = (await TestData.NewSeatWidth(), await TestData.NewSeatWidth());
        await TestData.NewStocks(chair.Id, 1, seatWidthAttrId: narrow.Id);
        await TestData.NewStocks(chair.Id, 3, seatWidthAttrId: wide.Id);
        var part = await TestData.NewProduct(category.Id, bed);
        var (set, body) = (await TestData.NewProduct(category.Id, bed, type: 200), await TestData.NewProduct(category.Id, bed));
        await TestData.Relate(set.Id, part.Id, 200);
        await TestData.Relate(set.Id, body.Id, 150, bundleQty: 2);
        await TestData.NewStocks(body.Id, 4);

        // An anonymous client is refused with 100.
        Assert.Equal(100, await ResetPasswordTests.Code(await Add(_web.CreateClient(), Line(product.Id, 1))));
        var (client, _) = await _web.NewCustomer();
        // An off-shelf product (status 0) is refused with 704, a quantity of 0 with 751, and a
        // wheelchair without a seat width with 755. A set of 2 sent with only 1 part is refused
        // with 758.
        Assert.Equal(704, await ResetPasswordTests.Code(await Add(client, Line(offShelf.Id, 1))));
        Assert.Equal(751, await ResetPasswordTests.Code(await Add(client, Line(product.Id, 0))));
        Assert.Equal(755, await ResetPasswordTests.Code(await Add(client, Line(chair.Id, 1))));
        Assert.Equal(758, await ResetPasswordTests.Code(await Add(client, Line(set.Id, 2, new object[] { new { productId = part.Id, buyQty = 1 } }))));
        // A set (組合) goes in with its bundled body parts, two a set.
        Assert.Equal(HttpStatusCode.OK, (await Add(client, Line(set.Id, 2, new object[] { new { productId = part.Id, buyQty = 2 } }))).StatusCode);
        var setLine = (await Info(client))["ltCartItems"]!.AsArray().Single()!;
        // The body is related with bundleQty 2, so 2 sets bring 4 bodies. Its 4 items in stock
        // cover 2 sets, which is the line's availableQty.
        Assert.Equal((body.Id, 4), ((long)setLine["ltBundles"]![0]!["productId"]!, (int)setLine["ltBundles"]![0]!["buyQty"]!));
        Assert.Equal(2, (int)setLine["availableQty"]!);
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/api/Cart/Delete?id={(long)setLine["cartId"]!}")).StatusCode);

        // A line starting in the past is moved to start tomorrow, keeping its length.
        Assert.Equal(HttpStatusCode.OK, (await Add(client, Line(chair.Id, 1, seatWidthAttrId: narrow.Id, start: DateTime.Today.AddDays(-3)))).StatusCode);
        var item = (await Info(client))["ltCartItems"]![0]!;
        // Three days ago becomes tomorrow.
        Assert.Equal(DateTime.Today.AddDays(1), (DateTime)item["startDate"]!);
        // Only one item has the narrow seat width.
        Assert.Equal(1, (int)item["availableQty"]!);
        // editCartId replaces that line. The single line read below proves nothing was added, and
        // its count of 3 is the wide width's stock.
        Assert.Equal(HttpStatusCode.OK, (await Add(client, Line(chair.Id, 2, seatWidthAttrId: wide.Id, editCartId: (long)item["cartId"]!))).StatusCode);
        item = (await Info(client))["ltCartItems"]!.AsArray().Single()!;
        Assert.Equal((2, wide.Id, 3), ((int)item["qty"]!, (long)item["seatWidthAttrId"]!, (int)item["availableQty"]!));

        var (stranger, _) = await _web.NewCustomer();
        // Another customer trying to delete this line gets 404.
        Assert.Equal(404, await ResetPasswordTests.Code(await stranger.DeleteAsync($"/api/Cart/Delete?id={(long)item["cartId"]!}")));
        var info = await Info(client);
        info["enShippingMethod"] = 200;
        info["delivery"]!["zipCode"] = "00000";
        Assert.Equal(834, await ResetPasswordTests.Code(await client.PostAsJsonAsync("/api/Cart/Calculate", info)));
    }
}
