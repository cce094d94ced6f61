using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Xunit;
using ZendeVio.Core.Entities;
using ZendeVio.Infrastructure.Data.Repositories;

namespace ZendeVio.Tests.Web;

/// <summary>
/// Orders for the order tests, placed as the storefront takes them: rows from TestData, the cart through /api/Cart,
/// then /api/Order/Create with the cart info the storefront handed out.
/// </summary>
public static class OrderFlow
{
    /// <summary> A published, recoverable product with count warehouse stocks, freight to a fresh zip code; returns product id and zip. </summary>
    public static async Task<(long productId, string zip, long freightTypeId)> NewRentable(int stocks = 2, decimal freightage = 500, long? freightTypeId = null)
    {
        var cat = await TestData.NewCategory();
        var ftId = freightTypeId ?? (await TestData.NewFreightType()).Id;
        var zip = TestData.NewZip();
        await TestData.NewFreightArea(ftId, freightage, zip);
        var product = await TestData.NewProduct(cat.Id, ftId);
        await Update<ProductMain>(product.Id, p => p.EN_Recovery = 1); // taken back at the end of the rental
        await TestData.NewStocks(product.Id, stocks);
        return (product.Id, zip, ftId);
    }

    /// <summary> A client signed in as the given user. </summary>
    public static async Task<HttpClient> SignIn(WebFactory web, string username, string password = "abc123")
    {
        var client = web.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = true });
        var r = await client.PostAsJsonAsync("/api/Auth/Login", new { username, pwd = password });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        return client;
    }

    public static async Task AddToCart(HttpClient client, long productId, int qty = 1, int periodType = 200, int months = 1)
    {
        var start = DateTime.Today.AddDays(2);
        var r = await client.PostAsJsonAsync("/api/Cart/AddToCart", new
        {
            productId, enPeriodType = periodType, buyQty = qty, startDate = start,
            endDate = periodType == 200 ? start.AddMonths(months).AddDays(-1) : start.AddDays(7 * months - 1),
        });
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
    }

    /// <summary> The cart info with the customer's tenant, delivery (home delivery to zip) and invoice filled in. </summary>
    public static async Task<JsonObject> Checkout(HttpClient client, string zip)
    {
        var info = JsonNode.Parse(await client.GetStringAsync("/api/Cart/GetCartInfo"))!.AsObject();
        info["tenantName"] = "Tenant"; info["tenantMobile"] = "0912345678"; info["tenantRelation"] = "本人"; info["email"] = "t@example.test";
        info["tenantZipCode"] = zip; info["tenantCounty"] = "臺北市"; info["tenantCity"] = "中正區"; info["tenantAddress"] = "Tenant Rd 1";
        info["enPayMethod"] = 100; info["enShippingMethod"] = 200; info["enShipPlace"] = 100;
        var d = info["delivery"]!;
        d["receiver"] = "Receiver"; d["mobile"] = "0912345678"; d["zipCode"] = zip; d["county"] = "臺北市"; d["city"] = "中正區"; d["address"] = "Home Rd 9";
        var inv = info["invoice"]!;
        inv["enInvoiceType"] = 100; inv["enBillType"] = 200; inv["mobileBarcode"] = "/ABC1234";
        return info;
    }

    /// <summary> Store staff of a new shop, signed in; their orders start as drafts (210) of that store. </summary>
    public static async Task<(HttpClient client, ZendeVio.Core.Entities.Store store, User staff)> NewStaff(WebFactory web)
    {
        var (_, store, staff) = await TestData.NewShop();
        return (await SignIn(web, staff.Username), store, staff);
    }

    public static Task<HttpResponseMessage> Create(HttpClient client, JsonObject info) => client.PostAsJsonAsync("/api/Order/Create", info);

    /// <summary> Cart add, checkout and Create for a customer; returns the created OrderMain as JSON. </summary>
    public static async Task<JsonObject> PlaceOrder(HttpClient client, long productId, string zip, int qty = 1, int periodType = 200)
    {
        await AddToCart(client, productId, qty, periodType);
        var r = await Create(client, await Checkout(client, zip));
        var body = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, body);
        return JsonNode.Parse(body)!.AsObject();
    }

    /// <summary>
    /// The back-office's part (shipping moves an order to 使用中): no Core service does it, so the rows are updated through
    /// the program's repositories. endDate, when given, moves the rental period of every line to end on it.
    /// </summary>
    public static async Task SetState(long orderId, int mainStatus, int detailStatus, DateTime? endDate = null, int? paymentStatus = null, int renewStatus = 0)
    {
        using var db = TestDb.Context();
        var mains = new EFRepository<OrderMain>(db);
        var main = await mains.FirstOrDefaultAsync(o => o.Id == orderId);
        main.EN_Status = mainStatus;
        if (paymentStatus != null) main.EN_PaymentStatus = paymentStatus.Value;
        await mains.UpdateAsync(main, 1);
        var details = new EFRepository<OrderDetail>(db);
        var lines = await details.Where(d => d.OrderId == orderId && d.DeleteDatetime == null).ToListAsync();
        foreach (var d in lines)
        {
            d.EN_Status = detailStatus;
            d.EN_RenewStatus = renewStatus;
            if (endDate != null) { d.StartDate = endDate.Value.AddMonths(-1).AddDays(1); d.EndDate = endDate; }
        }
        await details.UpdateRangeAsync(lines, 1);
    }

    /// <summary> Changes a stored row through the program's repository (the back-office's edits). </summary>
    public static async Task<T> Update<T>(long id, Action<T> change) where T : class, IBaseEntity
    {
        using var db = TestDb.Context();
        var repo = new EFRepository<T>(db);
        var row = await repo.GetByKeyAsync(id);
        change(row);
        return await repo.UpdateAsync(row, 1);
    }

    /// <summary> The error code of a refused call (400 with the BaseApiResponse envelope). </summary>
    public static async Task<int> ErrorCode(HttpResponseMessage r)
    {
        var body = await r.Content.ReadAsStringAsync();
        Assert.True(r.StatusCode == HttpStatusCode.BadRequest, body);
        var node = JsonNode.Parse(body)!;
        return (node["Code"] ?? node["code"])!.GetValue<int>();
    }
}
