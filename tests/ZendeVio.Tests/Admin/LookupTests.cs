/*
 * Checks the Universal endpoints that supply look-ups and navigation: enum lists, settings, live
 * rows, menu trees filtered by permission codes, shortcuts, order counts, file uploads, QR codes
 * and barcodes. Expected values come from the ZendeVio.Core enums, the SysConfig list, or rows the
 * test creates itself, so no assertion depends on fixed seed rows. Restricted clients come from
 * MemberWith, given some codes or none. Menu entries a test creates are deleted again in a finally
 * block, inner ones before the folder holding them.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SkiaSharp;
using Xunit;
using ZendeVio.Core.Entities;
using Enums = ZendeVio.Core.Enums;

namespace ZendeVio.Tests.Admin;

/// <summary> The Universal look-ups, menu trees by role, shortcuts, counts, uploads, QR codes and barcodes. </summary>
public class LookupTests : IClassFixture<AdminFactory>
{
    private readonly AdminFactory _admin;
    public LookupTests(AdminFactory admin) => _admin = admin;

    /// <summary>
    /// Projects an array of objects onto one string property, name by default.
    /// </summary>
    private static IEnumerable<string> Names(JsonElement list, string property = "name") => list.EnumerateArray().Select(e => e.GetProperty(property).GetString());

    [Fact]
    public async Task LookUpsListEnumsSettingsAndLiveRows()
    {
        var client = await _admin.SignedIn();
        // Each enum look-up must return a non-empty array; the action name serves as the failure
        // message.
        foreach (var action in new[] { "GetAuthCode", "GetMarketInvoiceType", "GetMarketBillType", "GetAdvertisementPosition", "GetAttributesType",
                     "GetProductType", "GetStockStatus", "GetOemStockStatus", "GetOemStockEventType", "GetStockRepairingStatus", "GetOrderMainType",
                     "GetOrderMainPayMethod", "GetRentedFor", "GetShippingMethod", "GetOrderMainStatus", "GetPaymentStatus", "GetOrderSource", "GetBillType",
                     "GetInvoiceType", "GetPeriodType", "GetOrderDetailStatus", "GetOtherShippingMethod", "GetVerified", "GetBuyType", "GetOrderOtherType",
                     "GetOrderOtherBillingTarget", "GetPackingType", "GetPackingStatus", "GetRecycleStatus", "GetRecycleType", "GetChargeType", "GetUserType" })
            Assert.True((await client.Json("/api/Universal/" + action)).GetArrayLength() > 0, action);
        var codes = await client.Json("/api/Universal/GetAuthCode");
        // GetAuthCode lists every Auth.Code value, including value 1 named 系統管理員.
        Assert.Equal(Enum.GetValues<Enums.Auth.Code>().Length, codes.GetArrayLength());
        Assert.Contains(codes.EnumerateArray(), c => c.GetProperty("value").GetInt32() == 1 && c.GetProperty("name").GetString() == "系統管理員");
        var stockStatus = (await client.Json("/api/Universal/GetStockStatus")).EnumerateArray().Select(e => e.GetProperty("value").GetInt32()).ToList();
        // GetStockStatus leaves out exactly four Stock.Status values, and 報廢待確認 is one of them.
        Assert.Equal(Enum.GetValues<Enums.Stock.Status>().Length - 4, stockStatus.Count);
        Assert.DoesNotContain((int)Enums.Stock.Status.報廢待確認, stockStatus);

        // Settings are read into a key-to-value map, so each setting look-up can be compared with
        // its stored text.
        var seeded = (await client.Json("/api/SysConfig/GetList")).EnumerateArray().ToDictionary(c => c.GetProperty("key").GetString(), c => c.GetProperty("value").GetString());
        // The county setting is a JSON array of strings, so both sides are parsed before comparing
        // and formatting differences do not matter.
        Assert.Equal(JsonSerializer.Deserialize<string[]>(seeded["開放租賃縣市"]), JsonSerializer.Deserialize<string[]>(await client.GetStringAsync("/api/Universal/GetServiceCounty")));
        Assert.Equal(seeded["輔具產編列印_電話"], (await client.Json("/api/Universal/GetStockPrintConfig")).GetProperty("phone").GetString());
        Assert.Equal(seeded["出貨單標題_租賃"], await client.GetStringAsync("/api/Universal/GetPackingTitle"));
        Assert.Equal(seeded["回收單標題_租賃"], await client.GetStringAsync("/api/Universal/GetRecycleTitle"));
        Assert.Equal(seeded["合約書_直客_出租人"], await client.GetStringAsync("/api/Universal/GetContractCustomerLessor"));

        // Every row created here must show up in the matching look-up straight away.
        var (market, store, _) = await TestData.NewShop();
        var parent = await TestData.NewCategory();
        var child = await TestData.NewCategory(parent.Id);
        var zip = TestData.NewZip();
        var area = await TestData.NewFreightArea((await TestData.NewFreightType()).Id, 100, zip);
        var width = await TestData.NewSeatWidth();
        var oemWidth = await TestData.Add(new ProductAttributes { EN_Type = 200, Name = TestData.Unique("OW"), EN_Status = 1, Sort = 1 });
        var post = await TestData.NewPostCode(zip, "Zip " + zip);
        var (memberId, _) = await client.NewMember(market.Id);
        Assert.Contains(market.Name, Names(await client.Json("/api/Universal/GetMarket")));
        Assert.Contains((await client.Json("/api/Universal/GetStore")).EnumerateArray(), s => s.GetProperty("id").GetInt64() == store.Id && s.GetProperty("marketId").GetInt64() == market.Id);
        Assert.Contains((await client.Json("/api/Universal/GetMember")).EnumerateArray(), m => m.GetProperty("id").GetInt64() == memberId && m.GetProperty("marketName").GetString() == market.Name);
        // GetParentCategory lists only top-level categories. The child appears in
        // GetProductCategory, carrying its parent's id.
        Assert.Contains(parent.Name, Names(await client.Json("/api/Universal/GetParentCategory")));
        Assert.DoesNotContain(child.Name, Names(await client.Json("/api/Universal/GetParentCategory")));
        Assert.Contains((await client.Json("/api/Universal/GetProductCategory")).EnumerateArray(), c => c.GetProperty("name").GetString() == child.Name && c.GetProperty("parentId").GetInt64() == parent.Id);
        // The freight area is matched by id, and its zip must appear somewhere in its JSON.
        Assert.Contains((await client.Json("/api/Universal/GetFreightAreas")).EnumerateArray(), a => a.GetProperty("id").GetInt64() == area.Id && a.GetRawText().Contains(zip));
        // The ordinary seat-width list holds the ordinary attribute but not the EN_Type 200 one,
        // which only the OEM list shows.
        Assert.Contains(width.Name, Names(await client.Json("/api/Universal/GetltSeatWidthAttrs")));
        Assert.DoesNotContain(oemWidth.Name, Names(await client.Json("/api/Universal/GetltSeatWidthAttrs")));
        Assert.Contains(oemWidth.Name, Names(await client.Json("/api/Universal/GetOemltSeatWidthAttrs")));
        Assert.Contains((await client.Json("/api/Universal/GetPostCode")).EnumerateArray(), p => p.GetProperty("id").GetInt64() == post.Id && p.GetProperty("zip").GetString() == zip);
        // A client that is not signed in is refused with 401.
        Assert.Equal(401, await (await _admin.SignedIn(null)).Refused(HttpMethod.Get, "/api/Universal/GetMarket"));
    }

    [Fact]
    public async Task MenuTreeShowsOnlyPermittedEntriesAndNoEmptyFolders()
    {
        var client = await _admin.SignedIn();
        var name = TestData.Unique("menu");
        // Creates a menu entry through SysMenu. Its id is found by flattening the tree one level,
        // each root together with its children, and picking the single entry with that name.
        async Task<long> Add(string type, string n, long parent, int authId)
        {
            await client.Send(HttpMethod.Post, "/api/SysMenu/Create", new { type, name = n, parentFolder = parent, authId, sort = 1, link = "/" + n });
            return (await client.Json("/api/SysMenu/GetMenuTrees")).EnumerateArray().SelectMany(r => r.GetProperty("children").EnumerateArray().Append(r))
                .Single(m => m.GetProperty("name").GetString() == n).GetProperty("id").GetInt64();
        }
        // The root folder holds a link on 600, a link on 500 and an inner folder on 600 with
        // nothing in it. A second root folder stays empty.
        var folder = await Add("folder", name, 0, -50);
        var ids = new[] { folder, await Add("link", name + "-news", folder, 600), await Add("link", name + "-ads", folder, 500),
            await Add("folder", name + "-inner", folder, 600), await Add("folder", name + "-empty", 0, -50) };
        try
        {
            // Returns the single root whose name starts with the prefix, or null. Because the
            // empty root shares the prefix, SingleOrDefault would throw if it were ever listed.
            JsonElement? Tree(JsonElement t) => t.EnumerateArray().Where(r => r.GetProperty("name").GetString().StartsWith(name)).Select(r => (JsonElement?)r).SingleOrDefault();
            var all = Tree(await client.Json("/api/Universal/GetMenuTrees")).Value;
            // The admin sees both links, ads then news, while the empty inner folder is dropped
            // from the children.
            Assert.Equal(new[] { name + "-ads", name + "-news" }, Names(all.GetProperty("children")));
            // A member holding only 600 sees just the news link; the inner folder on 600 stays
            // hidden because it is empty.
            var news = Tree(await (await _admin.MemberWith(client, 600)).Json("/api/Universal/GetMenuTrees")).Value;
            Assert.Equal(new[] { name + "-news" }, Names(news.GetProperty("children")));
            // A member with no codes gets no root for the prefix, since a folder left with no
            // visible children is removed.
            Assert.Null(Tree(await (await _admin.MemberWith(client)).Json("/api/Universal/GetMenuTrees")));
        }
        finally
        {
            // Deletes in reverse creation order, so the entries inside go before the root folder
            // that holds them.
            foreach (var id in ids.Reverse()) await client.Send(HttpMethod.Delete, "/api/SysMenu/Delete?id=" + id);
        }
    }

    [Fact]
    public async Task ShortcutsFollowRightsAndCountsFollowTheMembersMarket()
    {
        var client = await _admin.SignedIn();
        // The admin gets all four shortcut groups in this order.
        Assert.Equal(new[] { "輔具管理", "訂單", "代工清消收送", "報表" }, (await client.Json("/api/Universal/GetShortcut")).EnumerateArray().Select(s => s.GetProperty("text").GetString()));
        // With only code 5200 a single group remains, with the two children order and detaillist.
        // With no codes the list is empty.
        var orders = (await (await _admin.MemberWith(client, 5200)).Json("/api/Universal/GetShortcut")).EnumerateArray().Single();
        Assert.Equal(new[] { "order", "detaillist" }, Names(orders.GetProperty("ltChild")));
        Assert.Equal(0, (await (await _admin.MemberWith(client)).Json("/api/Universal/GetShortcut")).GetArrayLength());

        var (market, store, staff) = await TestData.NewShop();
        // Five orders on the new store: two with status 100 and one each with 200, 210 and 300.
        foreach (var status in new[] { 100, 100, 200, 210, 300 })
            await TestData.Add(new OrderMain { UserId = staff.Id, OwnerStoreId = store.Id, EN_Status = status, EN_Source = 100, EN_PaymentStatus = 100 });
        var (_, username) = await client.NewMember(market.Id);
        // A member of the store's market counts 2 inquiries and 2 orders among these five rows.
        var counts = (await (await _admin.SignedIn(username, "Pass1234")).Json("/api/Universal/GetOrderCount")).EnumerateArray()
            .ToDictionary(c => c.GetProperty("name").GetString(), c => c.GetProperty("count").GetInt32());
        Assert.Equal((2, 2), (counts["inquiry"], counts["order"]));
        // The reply must name exactly these eight counts, in this order.
        Assert.Equal(new[] { "inquiry", "order", "payRecheckOrders", "packing", "packingApply", "recycle", "recycleApply", "oemPendings" }, counts.Keys);
        // The admin's inquiry count includes the two orders made here and may include others.
        var all = (await client.Json("/api/Universal/GetOrderCount")).EnumerateArray().Single(c => c.GetProperty("name").GetString() == "inquiry");
        Assert.True(all.GetProperty("count").GetInt32() >= 2);
        // GetStockMaintain has one entry per Stock.Type value.
        Assert.Equal(Enum.GetValues<Enums.Stock.Type>().Length, (await client.Json("/api/Universal/GetStockMaintain")).GetArrayLength());
    }

    [Fact]
    public async Task UploadsAreStoredAndServedAndCodesComeBackAsImages()
    {
        var client = await _admin.SignedIn();
        // A 30 by 20 blue PNG is built in memory, so the served file can be decoded and its size
        // compared.
        using var bitmap = new SKBitmap(30, 20);
        bitmap.Erase(SKColors.Blue);
        // Wraps bytes as the file field of a multipart form, with the given content type and file
        // name.
        HttpContent Form(byte[] bytes, string type, string name)
        {
            var file = new ByteArrayContent(bytes);
            file.Headers.ContentType = new MediaTypeHeaderValue(type);
            return new MultipartFormDataContent { { file, "file", name } };
        }
        var r = await client.PostAsync("/api/Universal/UploadImage", Form(SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100).ToArray(), "image/png", "a.png"));
        var path = await r.Content.ReadAsStringAsync();
        // The stored path is /upload/, an eight-digit folder, a word-character name and the
        // original extension. Fetching that path must decode to the same 30 by 20 image.
        Assert.Matches(@"^/upload/\d{8}/\w+\.png$", path);
        using (var image = SKBitmap.Decode(await client.GetByteArrayAsync(path)))
            Assert.Equal((30, 20), (image.Width, image.Height));
        // UploadImage refuses a plain-text file with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/Universal/UploadImage", Form("x"u8.ToArray(), "text/plain", "a.txt"))).StatusCode);
        // UploadFile takes the CSV, and fetching its path returns the same text unchanged.
        r = await client.PostAsync("/api/Universal/UploadFile", Form("a,b\n1,2\n"u8.ToArray(), "text/csv", "list.csv"));
        path = await r.Content.ReadAsStringAsync();
        Assert.Matches(@"^/upload/\d{8}/\w+\.csv$", path);
        Assert.Equal("a,b\n1,2\n", await client.GetStringAsync(path));

        // The QR reply is a JSON string that System.Text.Json reads as base64 bytes; the decoded
        // image must be square and wider than 200 pixels.
        var qr = JsonSerializer.Deserialize<byte[]>(await (await client.PostAsJsonAsync("/api/Universal/GetQRCode", new { url = "https://example.test/s/1" })).Content.ReadAsStringAsync());
        using (var image = SKBitmap.Decode(qr))
            Assert.True(image.Width == image.Height && image.Width > 200);
        // The barcode image must come back at the requested 300 by 80 size.
        var bar = JsonSerializer.Deserialize<byte[]>(await (await client.PostAsJsonAsync("/api/Universal/GetBarcode", new { txt = "ZV-0001", showTxt = true, fontSize = 12, width = 300, height = 80 })).Content.ReadAsStringAsync());
        using (var image = SKBitmap.Decode(bar))
            Assert.Equal((300, 80), (image.Width, image.Height));
    }
}
