using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static ZendeVio.Tests.Web.OrderFlow;

namespace ZendeVio.Tests.Web;

/// <summary> W8: place a rental order from the cart (Order/Create). </summary>
public class OrderCreateTests : IClassFixture<WebFactory>
{
    private readonly WebFactory _web;
    public OrderCreateTests(WebFactory web) => _web = web;

    [Fact]
    public async Task CustomerPlacesAnOrderFromTheCart()
    {
        var (productId, zip, _) = await NewRentable(stocks: 2, freightage: 500);
        var (client, _) = await _web.NewCustomer();
        var order = await PlaceOrder(client, productId, zip, qty: 2);
        var id = order["id"]!.GetValue<long>();

        using var db = TestDb.Context();
        var main = await db.OrderMain.SingleAsync(o => o.Id == id);
        Assert.Equal((100, 100, 100, 200), (main.EN_Status, main.EN_PaymentStatus, main.EN_Source, main.EN_ShippingMethod));
        Assert.False(string.IsNullOrEmpty(main.OrderNum));
        var detail = await db.OrderDetail.SingleAsync(o => o.OrderId == id);
        Assert.Equal((productId, 2, 1000, 500m), (detail.ProductId, detail.Qty, detail.UnitPrice, detail.DeliveryFreightage));
        Assert.Contains(await db.OrderAddress.Where(a => a.OrderId == id).Select(a => a.EN_Type).ToListAsync(), t => t == 100);
        Assert.Equal("0", await client.GetStringAsync("/api/Cart/GetCartItemsQty"));
    }
}
