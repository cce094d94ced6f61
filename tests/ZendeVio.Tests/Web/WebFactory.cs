using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace ZendeVio.Tests.Web;

/// <summary>
/// The storefront as its Program and Startup join it, on the test database.
/// </summary>
public class WebFactory : WebApplicationFactory<ZendeVio.Web.Program>
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["ConnectionStrings:DefaultConnectionString"] = TestDb.ConnectionString,
        }));
    }

    /// <summary> A client that keeps its cookies, signed in as a new customer when password is given. </summary>
    public async Task<(HttpClient client, string username)> NewCustomer(string password = "abc123")
    {
        var client = CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = true });
        var username = "09" + Random.Shared.Next(10000000, 99999999);
        var r = await client.PostAsJsonAsync("/api/Auth/Register", new { username, mobile = username, password, name = "Test User", email = "t@example.test" });
        Assert.Equal(System.Net.HttpStatusCode.OK, r.StatusCode);
        r = await client.PostAsJsonAsync("/api/Auth/Login", new { username, pwd = password });
        Assert.Equal(System.Net.HttpStatusCode.OK, r.StatusCode);
        return (client, username);
    }
}
