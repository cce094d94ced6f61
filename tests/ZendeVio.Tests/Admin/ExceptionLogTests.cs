/*
 * Writes two exception-log rows straight through ExceptionLogService and an EF repository, then
 * reads them back over the API. The rows are listed newest first within today's date range, left
 * out when the end date is yesterday, and fetched one by one by id. The test also shows that admin
 * right 1 lets a member read the log but not clear it, and that DeleteAll empties it.
 */
using System.Net;
using Xunit;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Services;
using ZendeVio.Infrastructure.Data.Repositories;
using static ZendeVio.Core.Models.ExceptionLog.Input;

namespace ZendeVio.Tests.Admin;

/// <summary> The exception log. </summary>
public class ExceptionLogTests : IClassFixture<AdminFactory>
{
    private readonly AdminFactory _admin;
    public ExceptionLogTests(AdminFactory admin) => _admin = admin;

    [Fact]
    public async Task LogIsListedByDateReadAndClearedOnlyByListedAdminAccounts()
    {
        var source = TestData.Unique("src");
        // Rows 1 and 2 are created in that order under one unique source, so the list can be
        // narrowed to this test's rows.
        using (var db = TestDb.Context())
            foreach (var n in new[] { 1, 2 })
                await new ExceptionLogService(new EFRepository<ExceptionLog>(db)).Create(new Create { Source = source, ErrMsg = "boom " + n, SqlCommand = "select " + n });
        var client = await _admin.SignedIn();
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var list = await client.Json($"/api/ExceptionLog/GetList?currentPage=1&pageSize=50&startDate={today}&endDate={today}");
        var mine = list.GetProperty("list").EnumerateArray().Where(r => r.GetProperty("source").GetString() == source).ToList();
        // The list is newest first, so boom 2 comes before boom 1 and mine[1] below is the boom 1
        // row.
        Assert.Equal(new[] { "boom 2", "boom 1" }, mine.Select(r => r.GetProperty("errMsg").GetString()));
        Assert.Empty((await client.Json($"/api/ExceptionLog/GetList?currentPage=1&pageSize=50&endDate={DateTime.Today.AddDays(-1):yyyy-MM-dd}"))
            .GetProperty("list").EnumerateArray().Where(r => r.GetProperty("source").GetString() == source));
        var id = mine[1].GetProperty("id").GetInt64();
        Assert.Equal("select 1", (await client.Json("/api/ExceptionLog/Get?id=" + id)).GetProperty("sqlCommand").GetString());

        // right 1 passes the filter, but only the accounts in 系統管理者帳號 may clear the log
        var (memberId, username) = await client.NewMember();
        await client.Send(HttpMethod.Post, "/api/MemberAuth/Update", new { memberId, authId = 1, isChecked = true });
        var other = await _admin.SignedIn(username, "Pass1234");
        Assert.Equal(HttpStatusCode.OK, (await other.GetAsync("/api/ExceptionLog/Get?id=" + id)).StatusCode);
        Assert.Equal(401, await other.Refused(HttpMethod.Delete, "/api/ExceptionLog/DeleteAll"));
        await client.Send(HttpMethod.Delete, "/api/Member/Delete?id=" + memberId);
        // A new member without right 1 is refused even a single entry.
        Assert.Equal(401, await (await _admin.SignedIn((await client.NewMember()).username, "Pass1234")).Refused(HttpMethod.Get, "/api/ExceptionLog/Get?id=" + id));

        await client.Send(HttpMethod.Delete, "/api/ExceptionLog/DeleteAll");
        // DeleteAll removes every row, not only this test's rows, so the total is 0 and the
        // earlier id now answers 404.
        Assert.Equal(0, (await client.Json("/api/ExceptionLog/GetList?currentPage=1&pageSize=5")).GetProperty("pager").GetProperty("totalRecord").GetInt32());
        Assert.Equal(404, await client.Refused(HttpMethod.Get, "/api/ExceptionLog/Get?id=" + id));
    }
}
