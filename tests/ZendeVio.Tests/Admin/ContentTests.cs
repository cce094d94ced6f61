/*
 * Runs one create, search, update and delete cycle against each of the Advertisement, News and
 * FixPage controllers. Each run uses the same request body, signs in as the seeded administrator
 * and ends by showing that a plain member cannot list the items.
 */
using Xunit;

namespace ZendeVio.Tests.Admin;

/// <summary> Advertisements, news and fixed pages. </summary>
public class ContentTests : IClassFixture<AdminFactory>
{
    private readonly AdminFactory _admin;
    public ContentTests(AdminFactory admin) => _admin = admin;

    [Theory]
    [InlineData("Advertisement")]
    [InlineData("News")]
    [InlineData("FixPage")]
    public async Task ContentIsCreatedFoundByKeywordAndStatusUpdatedAndDeleted(string controller)
    {
        var client = await _admin.SignedIn();
        var title = TestData.Unique("t");
        var body = new Dictionary<string, object>
        {
            ["positionId"] = 2, ["sort"] = 1, ["title"] = title, ["content"] = "<p>body " + title + "</p>", ["brief"] = "brief",
            ["pcImgSrc"] = "pc.jpg", ["imgSrc"] = "n.jpg", ["issueDate"] = DateTime.Today, ["startDatetime"] = DateTime.Today, ["status"] = 1,
        };
        await client.Send(HttpMethod.Post, $"/api/{controller}/Create", body);
        // The keyword is the upper-cased content text, BODY followed by the title, so a hit shows
        // that the search reads content and ignores case. The unique title keeps the result to one
        // row.
        var page = $"/api/{controller}/GetList?currentPage=1&pageSize=5&keyword=BODY%20" + title.ToUpper();
        var row = (await client.Json(page)).GetProperty("list").EnumerateArray().Single();
        var id = row.GetProperty("id").GetInt64();
        Assert.Equal(title, row.GetProperty("title").GetString());
        // The row was created with status 1, so filtering on status 0 must find nothing.
        Assert.Empty((await client.Json(page + "&status=0")).GetProperty("list").EnumerateArray());

        var item = await client.Json($"/api/{controller}/Get?id={id}");
        Assert.Equal(("<p>body " + title + "</p>", "預設管理員"), (item.GetProperty("content").GetString(), item.GetProperty("creatorName").GetString()));

        body["id"] = id;
        body["title"] = title + "-2";
        body["status"] = 0;
        await client.Send(HttpMethod.Patch, $"/api/{controller}/Update", body);
        item = await client.Json($"/api/{controller}/Get?id={id}");
        // The seeded account made the change, so its name comes back as the modifier.
        Assert.Equal((title + "-2", 0, "預設管理員"), (item.GetProperty("title").GetString(), item.GetProperty("status").GetInt32(), item.GetProperty("modifierName").GetString()));
        // After the update to status 0, the status=0 search finds exactly this row.
        Assert.Single((await client.Json(page + "&status=0")).GetProperty("list").EnumerateArray());

        await client.Send(HttpMethod.Delete, $"/api/{controller}/Delete?id={id}");
        // Once the row is deleted, Get, a second Delete and Update all answer 404, and the search
        // no longer lists it.
        Assert.Equal(404, await client.Refused(HttpMethod.Get, $"/api/{controller}/Get?id={id}"));
        Assert.Equal(404, await client.Refused(HttpMethod.Delete, $"/api/{controller}/Delete?id={id}"));
        Assert.Equal(404, await client.Refused(HttpMethod.Patch, $"/api/{controller}/Update", body));
        Assert.Empty((await client.Json(page)).GetProperty("list").EnumerateArray());
        var member = await _admin.SignedIn((await client.NewMember()).username, "Pass1234");
        Assert.Equal(401, await member.Refused(HttpMethod.Get, page));
    }
}
