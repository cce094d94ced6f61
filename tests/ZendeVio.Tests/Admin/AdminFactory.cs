using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace ZendeVio.Tests.Admin;

/// <summary>
/// The back-office as its Program and Startup join it, on the test database.
/// </summary>
public class AdminFactory : WebApplicationFactory<ZendeVio.Admin.Program>
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["ConnectionStrings:DefaultConnectionString"] = TestDb.ConnectionString,
        }));
    }

    /// <summary> A client that keeps its cookies, signed in as the seeded account unless username is null. </summary>
    public async Task<HttpClient> SignedIn(string username = "admin", string password = "Admin#2026")
    {
        var client = CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = true });
        if (username != null)
        {
            var r = await client.PostAsJsonAsync("/api/Auth/Login", new { username, password });
            Assert.Equal(System.Net.HttpStatusCode.OK, r.StatusCode);
        }
        return client;
    }
}
