/*
 * Tests freight pricing through the admin API and through Core's IFreightService. Rates sit in a
 * grid per freight type and area, each area maps to zip codes, and market and store tables can
 * override the grid. Each test builds its own type, areas and unique zips, then edits rates with
 * PATCH lists: id 0 or -1 adds a rate, and a known id updates it. Every result is checked both in
 * the admin lists and in the fee that Charged reads for a zip.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZendeVio.Core.Interfaces;
using static ZendeVio.Tests.Admin.Catalogue;

namespace ZendeVio.Tests.Admin;

/// <summary> Freight grid per type, freight types, areas, market and store freight. </summary>
public class FreightTests : IClassFixture<AdminFactory>
{
    private readonly AdminFactory _admin;
    public FreightTests(AdminFactory admin) => _admin = admin;

    /// <summary> An area on the shelf; zips null sends no zip codes at all. </summary>
    private static async Task<long> NewArea(HttpClient admin, params string[] zips)
    {
        var name = TestData.Unique("Area");
        // When zips is null, zips?.Select leaves zipCodes null, so the request carries no list at
        // all instead of an empty one.
        await Post(admin, "/api/FreightArea/Create", new { name, modelNo = "", status = 1, zipCodes = zips?.Select(z => new { zip = z, name = "Z" + z }) });
        // The new id is found by its unique name; Single throws if the area is missing.
        return (await Get(admin, "/api/FreightArea/GetList")).EnumerateArray().Single(a => a.GetProperty("name").GetString() == name).GetProperty("id").GetInt64();
    }

    /// <summary>
    /// Picks the type with this id from a type list; Single throws if it is absent.
    /// </summary>
    private static JsonElement Type(JsonElement list, long typeId) => list.EnumerateArray().Single(t => t.GetProperty("id").GetInt64() == typeId);
    /// <summary>
    /// Reduces a type's freights to (id, areaId, freightage) tuples, so whole rows can be compared
    /// with Assert.Equal.
    /// </summary>
    private static (long id, long area, decimal fee)[] Rates(JsonElement type) => type.GetProperty("freights").EnumerateArray()
        .Select(f => (f.GetProperty("id").GetInt64(), f.GetProperty("areaId").GetInt64(), f.GetProperty("freightage").GetDecimal())).ToArray();

    /// <summary> The rate Core's FreightService (cart, orders) takes for the type and zip, for a store of a market. </summary>
    private async Task<decimal[]> Charged(long typeId, string zip, long storeId = -1, long marketId = -1)
    {
        // A fresh DI scope yields a scoped IFreightService from the test server, and the scope is
        // disposed when the method returns.
        using var scope = _admin.Services.CreateScope();
        var rows = await scope.ServiceProvider.GetRequiredService<IFreightService>().GetFreight(storeId, marketId);
        // Each returned row pairs a type and a zip with a fee. With the default -1 for store and
        // market the result is the plain grid, as the last charge check of the third test shows.
        return rows.Where(r => r.TypeId == typeId && r.Zip == zip).Select(r => r.Freightage).ToArray();
    }

    [Fact]
    public async Task TypesAreasAndTheGridAreKeptAndChargedByZip()
    {
        var admin = await _admin.SignedIn();
        var type = await NewFreightType(admin);
        var (zip1, zip2) = (TestData.NewZip(), TestData.NewZip());
        var area = await NewArea(admin, zip1, zip2);
        var areaItem = await Get(admin, $"/api/FreightArea/Get?id={area}");
        Assert.Equal(new[] { zip1, zip2 }, areaItem.GetProperty("zipCodes").EnumerateArray().Select(z => z.GetProperty("zip").GetString()));

        // Id 0 adds a rate; a known Id changes only its amount.
        await Patch(admin, "/api/Freight/Update", new[] { new { id = 0L, typeId = type, areaId = area, freightage = 120m } });
        var row = (await Get(admin, $"/api/Freight/GetList?typeId={type}")).EnumerateArray().Single();
        var rateId = row.GetProperty("id").GetInt64();
        // The typeId and areaId sent here are each off by one and are ignored: the row keeps its
        // id and area, and only the fee becomes 150.
        await Patch(admin, "/api/Freight/Update", new[] { new { id = rateId, typeId = type + 1, areaId = area + 1, freightage = 150m } });
        Assert.Equal(new[] { (rateId, area, 150m) }, Rates(Type(await Get(admin, "/api/FreightType/GetList"), type)));
        Assert.Equal(new[] { 150m }, await Charged(type, zip2));

        // Only types and areas on the shelf (status 1) are charged.
        await Patch(admin, "/api/FreightArea/Update", new { id = area, name = "A", modelNo = "", status = 0, zipCodes = new[] { new { zip = zip1, name = "Z" } } });
        Assert.Empty(await Charged(type, zip1));
        await Patch(admin, "/api/FreightArea/Update", new { id = area, name = "A", modelNo = "", status = 1, zipCodes = new[] { new { zip = zip1, name = "Z" } } });
        Assert.Equal(new[] { 150m }, await Charged(type, zip1));
        Assert.Empty(await Charged(type, zip2));
        // An inactive type is charged nothing, even though its area is active.
        await Patch(admin, "/api/FreightType/Update", new { id = type, name = "Off", status = 0 });
        Assert.Equal(0, (await Get(admin, $"/api/FreightType/Get?id={type}")).GetProperty("status").GetInt32());
        Assert.Empty(await Charged(type, zip1));

        await Delete(admin, $"/api/FreightArea/Delete?id={area}");
        Assert.Equal(404, await Error(await admin.GetAsync($"/api/FreightArea/Get?id={area}")));
        Assert.Equal(404, await Error(await admin.PatchAsJsonAsync("/api/FreightType/Update", new { id = -1, name = "x" })));
    }

    [Fact]
    public async Task AnAreaSavedWithoutZipCodesChargesNothingAndLeavesTheOtherRates()
    {
        var admin = await _admin.SignedIn();
        var type = await NewFreightType(admin);
        var zip = TestData.NewZip();
        var area = await NewArea(admin, zip);
        // The empty area is active but has no zip, so its 50 rate matches no zip.
        var empty = await NewArea(admin, null);
        try
        {
            await Patch(admin, "/api/Freight/Update", new[]
            {
                new { id = 0L, typeId = type, areaId = area, freightage = 100m },
                new { id = 0L, typeId = type, areaId = empty, freightage = 50m },
            });
            // Only the 100 rate of the zipped area is charged, and an unrelated new zip gets
            // nothing.
            Assert.Equal(new[] { 100m }, await Charged(type, zip));
            Assert.Empty(await Charged(type, TestData.NewZip()));
        }
        finally
        {
            // An active area is read by every freight lookup.
            await Delete(admin, $"/api/FreightArea/Delete?id={empty}");
        }
    }

    [Fact]
    public async Task StoreRatesOverMarketRatesOverTheGridAndDeletingATypeTakesThemAll()
    {
        var admin = await _admin.SignedIn();
        var (market, store, _) = await TestData.NewShop();
        var other = await TestData.NewStore(market.Id);
        var type = await NewFreightType(admin);
        var zip = TestData.NewZip();
        var area = await NewArea(admin, zip);
        await Patch(admin, "/api/Freight/Update", new[] { new { id = 0L, typeId = type, areaId = area, freightage = 100m } });

        // With no rates of their own, market and store lists offer the grid's (id -1, to be added on save).
        Assert.Equal(new[] { (-1L, area, 100m) }, Rates(Type(await Get(admin, $"/api/MarketFreight/GetList?marketId={market.Id}"), type)));
        Assert.Equal(new[] { (-1L, area, 100m) }, Rates(Type(await Get(admin, $"/api/StoreFreight/GetList?storeId={store.Id}"), type)));
        // Saving the offered row (id -1) again changes the market's rate rather than adding a second one.
        await Patch(admin, "/api/MarketFreight/Update", new[] { new { id = -1L, marketId = market.Id, typeId = type, areaId = area, freightage = 75m } });
        await Patch(admin, "/api/MarketFreight/Update", new[] { new { id = -1L, marketId = market.Id, typeId = type, areaId = area, freightage = 80m } });
        // A single row at 80 shows that the second save under -1 overwrote the 75 instead of
        // adding a row.
        Assert.Equal(new[] { (area, 80m) }, Rates(Type(await Get(admin, $"/api/MarketFreight/GetList?marketId={market.Id}"), type)).Select(r => (r.area, r.fee)));
        var marketRate = Rates(Type(await Get(admin, $"/api/MarketFreight/GetList?marketId={market.Id}"), type)).Single();
        Assert.Equal(80m, marketRate.fee);
        // Saving under the real id updates in place: the id stays and the fee becomes 90.
        await Patch(admin, "/api/MarketFreight/Update", new[] { new { id = marketRate.id, marketId = market.Id, typeId = type, areaId = area, freightage = 90m } });
        Assert.Equal(new[] { (marketRate.id, area, 90m) }, Rates(Type(await Get(admin, $"/api/MarketFreight/GetList?marketId={market.Id}"), type)));
        // A store that takes its market's rates is offered them as new rows (id -1): saving must add the store's own, not touch the
        // store rate that happens to share the market rate's id.
        Assert.Equal(new[] { (-1L, area, 90m) }, Rates(Type(await Get(admin, $"/api/StoreFreight/GetList?storeId={store.Id}"), type)));

        // As with the market, two saves under -1 leave one store rate, at 60.
        await Patch(admin, "/api/StoreFreight/Update", new[] { new { id = -1L, storeId = store.Id, typeId = type, areaId = area, freightage = 55m } });
        await Patch(admin, "/api/StoreFreight/Update", new[] { new { id = -1L, storeId = store.Id, typeId = type, areaId = area, freightage = 60m } });
        Assert.Equal(new[] { (area, 60m) }, Rates(Type(await Get(admin, $"/api/StoreFreight/GetList?storeId={store.Id}"), type)).Select(r => (r.area, r.fee)));
        var storeRate = Rates(Type(await Get(admin, $"/api/StoreFreight/GetList?storeId={store.Id}"), type)).Single();
        Assert.Equal(60m, storeRate.fee);
        await Patch(admin, "/api/StoreFreight/Update", new[] { new { id = storeRate.id, storeId = store.Id, typeId = type, areaId = area, freightage = 70m } });
        Assert.Equal(new[] { (storeRate.id, area, 70m) }, Rates(Type(await Get(admin, $"/api/StoreFreight/GetList?storeId={store.Id}"), type)));
        // An unknown store id answers 404 instead of an empty list.
        Assert.Equal(404, await Error(await admin.GetAsync("/api/StoreFreight/GetList?storeId=-5")));

        // Store beats market, and market beats grid. The store with its own rate pays 70, another
        // store in the same market pays the market's 90, and a lookup with no store or market
        // falls back to the grid's 100.
        Assert.Equal(new[] { 70m }, await Charged(type, zip, store.Id, market.Id));
        Assert.Equal(new[] { 90m }, await Charged(type, zip, other.Id, market.Id));
        Assert.Equal(new[] { 100m }, await Charged(type, zip));

        // Deleting the type removes it from the market list and from the grid, and a second delete
        // answers 404. Afterwards the database holds no market or store rate for the type whose
        // DeleteDatetime is null.
        await Delete(admin, $"/api/FreightType/Delete?id={type}");
        Assert.Equal(404, await Error(await admin.DeleteAsync($"/api/FreightType/Delete?id={type}")));
        Assert.DoesNotContain((await Get(admin, $"/api/MarketFreight/GetList?marketId={market.Id}")).EnumerateArray(), t => t.GetProperty("id").GetInt64() == type);
        Assert.Empty((await Get(admin, $"/api/Freight/GetList?typeId={type}")).EnumerateArray());
        using var db = TestDb.Context();
        Assert.False(db.Set<ZendeVio.Core.Entities.MarketFreight>().Any(f => f.TypeId == type && f.DeleteDatetime == null));
        Assert.False(db.Set<ZendeVio.Core.Entities.StoreFreight>().Any(f => f.TypeId == type && f.DeleteDatetime == null));
    }
}
