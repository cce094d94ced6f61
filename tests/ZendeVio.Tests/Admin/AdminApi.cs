using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace ZendeVio.Tests.Admin;

/// <summary> Calls to the back-office API that read the JSON answer, and the error code of a refused call. </summary>
public static class AdminApi
{
    public static async Task<JsonElement> Json(this HttpClient client, string url) =>
        JsonDocument.Parse(await client.GetStringAsync(url)).RootElement;

    /// <summary> Sends the body as JSON and asserts 200. </summary>
    public static async Task<string> Send(this HttpClient client, HttpMethod method, string url, object body = null)
    {
        var r = await client.SendAsync(new HttpRequestMessage(method, url) { Content = body == null ? null : JsonContent.Create(body) });
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.StatusCode == HttpStatusCode.OK, $"{method} {url}: {(int)r.StatusCode} {text}");
        return text;
    }

    /// <summary> A back-office member made through /api/Member/Create (password Pass1234); returns its id and username. </summary>
    public static async Task<(long id, string username)> NewMember(this HttpClient admin, long marketId = -1)
    {
        var username = TestData.Unique("m");
        await admin.Send(HttpMethod.Post, "/api/Member/Create", new { username, password = "Pass1234", name = username, status = 1, marketId });
        var list = await admin.Json($"/api/Member/GetList?currentPage=1&pageSize=1&keyword={username}");
        return (list.GetProperty("list")[0].GetProperty("id").GetInt64(), username);
    }

    /// <summary> A member holding the given rights, signed in. </summary>
    public static async Task<HttpClient> MemberWith(this AdminFactory factory, HttpClient admin, params int[] authIds)
    {
        var (memberId, username) = await admin.NewMember();
        foreach (var authId in authIds)
            await admin.Send(HttpMethod.Post, "/api/MemberAuth/Update", new { memberId, authId, isChecked = true });
        return await factory.SignedIn(username, "Pass1234");
    }

    /// <summary> Sends the body and returns the ApiStatus code of the refusal (400 with {"IsSuccess":false,"Code":N}), or the HTTP status when the body is not one. </summary>
    public static async Task<int> Refused(this HttpClient client, HttpMethod method, string url, object body = null)
    {
        var r = await client.SendAsync(new HttpRequestMessage(method, url) { Content = body == null ? null : JsonContent.Create(body) });
        Assert.NotEqual(HttpStatusCode.OK, r.StatusCode);
        var text = await r.Content.ReadAsStringAsync();
        if (r.StatusCode != HttpStatusCode.BadRequest || !text.StartsWith("{")) return (int)r.StatusCode;
        var e = JsonDocument.Parse(text).RootElement;
        return e.TryGetProperty("Code", out var c) ? c.GetInt32() : e.GetProperty("code").GetInt32();
    }
}
