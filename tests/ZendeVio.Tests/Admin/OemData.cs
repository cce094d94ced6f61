/*
 * Builds a complete OEM catalogue for the back-office tests. The market row is written straight to
 * the database. The category, freight type, freight area, freight price, product and stock units
 * are then created through the admin API, each after the row it refers to. Ok awaits a request and
 * hands the response to Catalogue.Ok for its JSON result. Json parses raw text, and Patch wraps
 * PatchAsJsonAsync, so every test chains its calls the same way. NewCatalogue returns every id the
 * order, take-back, pending-stock and report tests need as one OemCatalogue record.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace ZendeVio.Tests.Admin;

/// <summary>
/// An OEM market (no back-office CRUD: inserted through EFRepository) with its catalogue, freight and stock made through the
/// back-office's own OEM jobs, for the OEM order, take-back, bill and report tests.
/// </summary>
public static class OemData
{
    /// <summary>
    /// Parses text into its root element; the tests use it on refused responses, whose body they
    /// read themselves to check the Code field instead of going through Ok.
    /// </summary>
    public static JsonElement Json(string s) => JsonDocument.Parse(s).RootElement;

    /// <summary>
    /// An extension on the pending call, so a request and its check read as one chain: the call is
    /// awaited first, then its response is passed to Catalogue.Ok.
    /// </summary>
    public static async Task<JsonElement> Ok(this Task<HttpResponseMessage> call) => await Catalogue.Ok(await call);

    public static Task<HttpResponseMessage> Patch(this HttpClient c, string url, object body) => c.PatchAsJsonAsync(url, body);

    /// <summary> A market, a category, a freight type priced 150 in an area holding zip, a product of them and n stock units (可租用). </summary>
    public record OemCatalogue(long MarketId, long CategoryId, long TypeId, long AreaId, string Zip, long ProductId, List<long> StockIds, List<string> PropertyNos);

    /// <summary>
    /// stocks sets how many units are made (two by default) and freightage sets the one price line
    /// (150 by default); the freight test passes 0 to build a catalogue whose orders carry no
    /// freight.
    /// </summary>
    public static async Task<OemCatalogue> NewCatalogue(HttpClient c, int stocks = 2, decimal freightage = 150)
    {
        var market = await TestData.Add(new ZendeVio.Core.Entities.Market
        {
            Name = TestData.Unique("OemMarket"), Title = "Oem Co.", TaxNo = "87654321", Phone = "02-8765-4321", County = "臺北市", City = "中正區",
            ZipCode = "100", Address = "Factory Rd 9", Status = 1, Is_OemAgency = 1,
        });
        var catName = TestData.Unique("OemCat");
        await c.PostAsJsonAsync("/api/OemProductCategory/Create", new { MarketId = market.Id, Name = catName, Sort = 1, Status = 1 }).Ok();
        var cats = await c.GetAsync($"/api/OemProductCategory/GetList?marketId={market.Id}").Ok();
        // The category is picked by its unique name rather than by position, because the list
        // under cats[0] is not assumed to hold only this category.
        var categoryId = cats[0].GetProperty("list").EnumerateArray().Single(x => x.GetProperty("name").GetString() == catName).GetProperty("id").GetInt64();

        await c.PostAsJsonAsync("/api/OemFreightType/Create", new { Name = TestData.Unique("OemFT"), MarketId = market.Id, Status = 1 }).Ok();
        // The market was just created, so its freight type list holds only this type and element 0
        // is it; the area lookup below relies on the same rule.
        var typeId = (await c.GetAsync($"/api/OemFreightType/GetList?marketId={market.Id}").Ok())[0].GetProperty("id").GetInt64();
        var zip = TestData.NewZip();
        await c.PostAsJsonAsync("/api/OemFreightArea/Create", new { Name = TestData.Unique("OemArea"), ModelNo = "FA", MarketId = market.Id, Status = 1, ZipCodes = new[] { new { Zip = zip, Name = "Zip " + zip } } }).Ok();
        var areaId = (await c.GetAsync($"/api/OemFreightArea/GetList?marketId={market.Id}").Ok())[0].GetProperty("id").GetInt64();
        // A single price line with Id 0 ties the new type to the new area at the given freightage,
        // so any order to zip in this market is priced through it.
        await c.Patch("/api/OemFreight/Update", new[] { new { Id = 0, TypeId = typeId, AreaId = areaId, Freightage = freightage } }).Ok();

        var product = await c.PostAsJsonAsync("/api/OemProductMain/Create", new
        {
            MarketId = market.Id, CategoryId = categoryId, Sort = 1, Name = TestData.Unique("OemProduct"), ProductCode = TestData.Unique("OP"), ModelNo = TestData.Unique("OM"),
            FreightTypeId = typeId, CoverImage = "cover.jpg", Pictures = new[] { "a.jpg" }, Status = 1,
        }).Ok();
        var productId = product.GetProperty("id").GetInt64();
        // Every unit gets a unique property number, so each one can be found again in the database
        // by that number alone.
        var nos = Enumerable.Range(0, stocks).Select(_ => TestData.Unique("OPN")).ToList();
        foreach (var no in nos)
            await c.PostAsJsonAsync("/api/OemStock/Create", new { ProductId = productId, PropertyNo = no, AblNo = TestData.Unique("AB"), Status = 100, SeatWidthAttrId = -1 }).Ok();
        using var db = TestDb.Context();
        // The ids are read back by property number in the order of nos, so StockIds[i] and
        // PropertyNos[i] always describe the same unit.
        var ids = nos.Select(no => db.Set<ZendeVio.Core.Entities.OemStock>().Single(s => s.PropertyNo == no).Id).ToList();
        return new OemCatalogue(market.Id, categoryId, typeId, areaId, zip, productId, ids, nos);
    }
}
