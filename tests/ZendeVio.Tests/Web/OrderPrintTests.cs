using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Interfaces;
using static ZendeVio.Tests.Web.OrderFlow;

namespace ZendeVio.Tests.Web;

/// <summary> Packing and transfer slips of an order (GetPrint). </summary>
public class OrderPrintTests : IClassFixture<WebFactory>
{
    private readonly WebFactory _web;
    public OrderPrintTests(WebFactory web) => _web = web;

    [Fact]
    public async Task PackingSlipOfAnOrderPrintsItsLines()
    {
        var (productId, zip, _) = await NewRentable();
        var (client, _) = await _web.NewCustomer();
        var id = (await PlaceOrder(client, productId, zip))["id"]!.GetValue<long>();
        Assert.Empty(JsonNode.Parse(await client.GetStringAsync("/api/Order/GetPrint?orderId=" + id))!.AsArray());

        // The back-office turns the order into a packing slip (Core's PackingService) holding its line.
        using (var scope = _web.Services.CreateScope())
        {
            var packing = await scope.ServiceProvider.GetRequiredService<IPackingService>().Create(id, DateTime.Today.AddDays(1), ZendeVio.Core.Enums.Packing.CarryBed.否, 1);
            using var db = TestDb.Context();
            var detail = db.OrderDetail.Single(d => d.OrderId == id);
            await TestData.Add(new PackingDetail { PackingId = packing.Id, OrderDetailId = detail.Id, ProductId = productId, Qty = 1 });
        }

        var slips = JsonNode.Parse(await client.GetStringAsync("/api/Order/GetPrint?orderId=" + id))!.AsArray();
        var slip = Assert.Single(slips)!;
        Assert.Equal(id, slip["orderMainId"]!.GetValue<long>());
        Assert.Equal("Home Rd 9", slip["orderObj"]!["delivery"]!["address"]!.GetValue<string>());
        Assert.Equal(productId, slip["orderObj"]!["details"]!["list"]![0]!["productId"]!.GetValue<long>());

        // Another customer, or a caller not signed in, gets no slips (and no delivery address) of this order.
        var (other, _) = await _web.NewCustomer();
        Assert.Equal(404, await ErrorCode(await other.GetAsync("/api/Order/GetPrint?orderId=" + id)));
        Assert.Equal(100, await ErrorCode(await _web.CreateClient().GetAsync("/api/Order/GetPrint?orderId=" + id))); // NotLogin
    }
}
