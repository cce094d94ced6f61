/*
 * Checks the back office's sign-in gate and page rendering over HTTP through the shared
 * AdminFactory. An anonymous request to the root is redirected to the login page, which must
 * render with its template placeholders filled. After signing in, the home page and its stylesheet
 * are served.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace ZendeVio.Tests.Admin;

/// <summary> The back-office's HTML pages. </summary>
public class PageTests : IClassFixture<AdminFactory>
{
    private readonly AdminFactory _admin;
    public PageTests(AdminFactory admin) => _admin = admin;

    [Fact]
    public async Task HomeAsksForSignInLoginOpensWithoutCookieAndHomeOpensAfterSignIn()
    {
        // Redirects are not followed, so the redirect status and its Location header can be
        // checked directly.
        var client = _admin.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var r = await client.GetAsync("/");
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        Assert.Equal("/Login", r.Headers.Location.AbsolutePath);

        r = await client.GetAsync(r.Headers.Location);
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        var html = await r.Content.ReadAsStringAsync();
        Assert.Contains("<form id=\"login\">", html);
        Assert.DoesNotContain("{tf}", html);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/assets/css/admin.css")).StatusCode);

        client = await _admin.SignedIn();
        html = await client.GetStringAsync("/");
        Assert.Contains("<h1>後台首頁</h1>", html);
        // A leftover brace token would mean one of the page template's placeholders was not
        // substituted.
        Assert.DoesNotContain("{loginUserName}", html);
        Assert.DoesNotContain("{tf}", html);
        Assert.Equal("text/css", (await client.GetAsync("/css/admin.css")).Content.Headers.ContentType.MediaType);
    }
}
