using System.Net;
using System.Text.Json.Nodes;
using Xunit;
using static ZendeVio.Tests.Web.OrderFlow;

namespace ZendeVio.Tests.Web;

/// <summary> W9: my orders — lists, counts, detail, and the lists by rental state. </summary>
public class OrderListTests : IClassFixture<WebFactory>
{
    private readonly WebFactory _web;
    public OrderListTests(WebFactory web) => _web = web;

    private static async Task<JsonNode> Get(HttpClient c, string url)
    {
        var r = await c.GetAsync(url);
        var body = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, url + ": " + body);
        return JsonNode.Parse(body)!;
    }

    [Fact]
    public async Task CustomerListsCountsAndOpensTheirOrder()
    {
        var (productId, zip, _) = await NewRentable();
        var (client, _) = await _web.NewCustomer();
        var id = (await PlaceOrder(client, productId, zip))["id"]!.GetValue<long>();

        var list = await Get(client, "/api/Order/GetList?currentPage=1&pageSize=10");
        Assert.Equal(id, list["list"]![0]!["id"]!.GetValue<long>());
        Assert.Equal(1, list["pageingInfo"]!["totalCount"]!.GetValue<int>());
        var count = await Get(client, "/api/Order/GetCount");
        Assert.Equal(1, count["qzAll"]!["100"]!.GetValue<int>());
        Assert.Equal(0, count["qzAll"]!["700"]!.GetValue<int>());

        var page = await Get(client, "/api/Order/OnGetList?status=100");
        Assert.Equal(id, page["list"]![0]!["id"]!.GetValue<long>());
        Assert.Equal(productId, page["list"]![0]!["details"]!["list"]![0]!["productId"]!.GetValue<long>());
        Assert.Equal(id, (await Get(client, "/api/Order/GetAll?keyword=Tenant"))["list"]![0]!["id"]!.GetValue<long>());

        foreach (var url in new[] { "/api/Order/GetOne?id=", "/api/Order/SingleOrder?id=" })
        {
            var one = await Get(client, url + id);
            Assert.Equal(productId, one["details"]!["list"]![0]!["productId"]!.GetValue<long>());
            Assert.Equal("Home Rd 9", one["delivery"]!["address"]!.GetValue<string>());
        }
    }
}
