using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static ZendeVio.Tests.Web.OrderFlow;

namespace ZendeVio.Tests.Web;

/// <summary> W10: store staff edit or cancel a draft order (GetOrder, GetProduct, CalculateOrder, UpdateOrder, DeleteOrder). </summary>
public class OrderDraftTests : IClassFixture<WebFactory>
{
    private readonly WebFactory _web;
    public OrderDraftTests(WebFactory web) => _web = web;

    [Fact]
    public async Task StaffEditTheirDraftOrder()
    {
        var (productId, zip, _) = await NewRentable(stocks: 3, freightage: 400);
        var (staff, store, _) = await NewStaff(_web);
        var id = (await PlaceOrder(staff, productId, zip))["id"]!.GetValue<long>();

        var order = JsonNode.Parse(await staff.GetStringAsync("/api/Order/GetOrder?id=" + id))!.AsObject();
        Assert.Equal(210, order["enStatus"]!.GetValue<int>());
        var line = order["details"]!["list"]![0]!;
        Assert.Equal(3, line["availableQty"]!.GetValue<int>());
        var product = JsonNode.Parse(await staff.GetStringAsync($"/api/Order/GetProduct?pid={productId}&oid={id}"))!;
        Assert.Equal(3, product["availableQty"]!.GetValue<int>());

        line["qty"] = 2;
        order["tenantName"] = "Edited";
        var calc = await staff.PostAsJsonAsync("/api/Order/CalculateOrder", order);
        var calcBody = await calc.Content.ReadAsStringAsync();
        Assert.True(calc.IsSuccessStatusCode, calcBody);
        Assert.Equal(400m, JsonNode.Parse(calcBody)!["details"]!["list"]![0]!["deliveryFreightage"]!.GetValue<decimal>());

        var r = await staff.PatchAsJsonAsync("/api/Order/UpdateOrder", order);
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
        using var db = TestDb.Context();
        Assert.Equal("Edited", (await db.OrderMain.SingleAsync(o => o.Id == id)).TenantName);
        Assert.Equal(2, (await db.OrderDetail.SingleAsync(d => d.OrderId == id && d.DeleteDatetime == null)).Qty);
    }
}
