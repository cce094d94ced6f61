/*
 * Checks the Universal look-up endpoints against seeded SysConfig rows and freight data created
 * here, then the image upload round trip. The first test compares settings, freight and list
 * endpoints with what Config reads from the database. The second posts a JPEG, fetches the stored
 * file by the returned path and decodes it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using SkiaSharp;
using Xunit;
using ZendeVio.Core.Entities;
using ZendeVio.Infrastructure.Data.Repositories;

namespace ZendeVio.Tests.Web;

/// <summary> The Universal look-ups and UploadImage. </summary>
public class UniversalTests : IClassFixture<WebFactory>
{
    private readonly WebFactory _web;
    public UniversalTests(WebFactory web) => _web = web;

    private static JsonElement Json(string s) => JsonDocument.Parse(s).RootElement;

    /// <summary>
    /// Reads the undeleted config row for the key and gives "" when there is none, so an absent
    /// setting expects empty output.
    /// </summary>
    private static async Task<string> Config(string key)
    {
        using var db = TestDb.Context();
        return (await new EFRepository<SysConfig>(db).FirstOrDefaultAsync(c => c.Key == key && c.DeleteDatetime == null))?.Value ?? "";
    }

    [Fact]
    public async Task LookUpsGiveSettingsFreightAndEnumLists()
    {
        var client = _web.CreateClient();
        var zip = TestData.NewZip();
        var type = await TestData.NewFreightType();
        var area = await TestData.NewFreightArea(type.Id, 150, zip, TestData.NewZip());

        Assert.Contains(Json(await client.GetStringAsync("/api/Universal/GetFreightTypes")).EnumerateArray(), t => t.GetProperty("id").GetInt64() == type.Id);
        var areas = Json(await client.GetStringAsync("/api/Universal/GetFreightAreas")).EnumerateArray();
        Assert.Contains(areas, a => a.GetProperty("id").GetInt64() == area.Id && a.GetRawText().Contains(zip));
        // For a zip inside the area, the endpoint answers the bare area id as text.
        Assert.Equal(area.Id.ToString(), await client.GetStringAsync("/api/Universal/GetFreightAreaId?zip=" + zip));

        // The counties setting is stored as a JSON string array, and the endpoint must return the
        // same array.
        var counties = JsonSerializer.Deserialize<string[]>(await Config("開放租賃縣市"));
        Assert.Equal(counties, JsonSerializer.Deserialize<string[]>(await client.GetStringAsync("/api/Universal/GetServiceCounty")));
        var holidays = JsonSerializer.Deserialize<DateTime[]>(await client.GetStringAsync("/api/Universal/GetHoliday"));
        Assert.NotEmpty(holidays);
        // Runs only when the stored holiday setting has the seed's shape; then its day range must
        // expand to five days, both ends included.
        if ((await Config("國定假日")).StartsWith("1/1;2/16-2/20;") && (await Config("國定假日")).EndsWith("/2026"))   // the seed's: a range both ends in
            Assert.Equal(5, holidays.Count(d => d >= new DateTime(2026, 2, 16) && d <= new DateTime(2026, 2, 20)));
        foreach (var (action, key) in new[] { ("GetContractCustomerLessor", "合約書_直客_出租人"), ("GetContractStoreSupplier", "合約書_門市_供貨廠商"),
                     ("GetPackingTitle", "出貨單標題_租賃"), ("GetRecycleTitle", "回收單標題_租賃") })
            Assert.Equal((await Config(key)).Replace(" ", ""), await client.GetStringAsync("/api/Universal/" + action));

        foreach (var action in new[] { "GetOrderMainType", "GetRentedFor", "GetOrderMainPayMethod", "GetShippingMethod", "GetOrderMainStatus",
                     "GetPaymentStatus", "GetOrderSource", "GetBillType", "GetInvoiceType", "GetPeriodType", "GetShipPlace" })
        {
            var list = Json(await client.GetStringAsync("/api/Universal/" + action));
            Assert.True(list.GetArrayLength() > 0, action);
        }
        var shipping = Json(await client.GetStringAsync("/api/Universal/GetShippingMethod")).EnumerateArray().Select(e => e.GetProperty("value").GetInt32()).ToList();
        // Values at or above 9999 are left out of the shipping list, while 9000, the value
        // StoreOrder puts on orders, stays in.
        Assert.DoesNotContain(shipping, v => v >= 9999);
        Assert.Contains(9000, shipping);
        Assert.Equal(new[] { 100, 200 }, Json(await client.GetStringAsync("/api/Universal/GetPeriodType")).EnumerateArray().Select(e => e.GetProperty("value").GetInt32()));
    }

    [Fact]
    public async Task UploadedImageIsStoredAsPngAndServedUnderUpload()
    {
        var client = _web.CreateClient();
        using var bitmap = new SKBitmap(40, 20);
        bitmap.Erase(SKColors.Red);
        var jpeg = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Jpeg, 90).ToArray();
        // Wraps the same JPEG bytes as the "file" field of a multipart form with the given file
        // name.
        HttpContent Form(string name)
        {
            var file = new ByteArrayContent(jpeg);
            file.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            return new MultipartFormDataContent { { file, "file", name } };
        }
        var r = await client.PostAsync("/api/Universal/UploadImage", Form("photo.JPG"));
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        var path = await r.Content.ReadAsStringAsync();
        // A folder of eight digits, then 17 digits and five lowercase letters or digits, always
        // ending in .png even for an uploaded .JPG.
        Assert.Matches(@"^/upload/\d{8}/\d{17}[a-z0-9]{5}\.png$", path);

        var served = await client.GetAsync(path);
        Assert.Equal(HttpStatusCode.OK, served.StatusCode);
        Assert.Equal("image/png", served.Content.Headers.ContentType?.MediaType);
        using var image = SKBitmap.Decode(await served.Content.ReadAsByteArrayAsync());
        // The stored PNG keeps the source size of 40 by 20.
        Assert.Equal((40, 20), (image.Width, image.Height));

        // The same image bytes and content type are refused with 400 when the file name ends in
        // .txt.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/Universal/UploadImage", Form("notes.txt"))).StatusCode);
    }
}
