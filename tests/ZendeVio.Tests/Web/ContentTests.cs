/*
 * Checks what the public content endpoints return: the product ranking, a position's
 * advertisements, news pages and items, and fixed pages. Each test adds visible rows beside hidden
 * ones (status 0, a start in the future, an end already passed). It then asserts that only the
 * visible ones come back, ordered by ascending Sort. Rows are kept apart from the rest of the
 * database by category, by a random ad position, or by Sort values below any earlier run's.
 */
using System.Net;
using System.Text.Json;
using Xunit;
using ZendeVio.Core.Entities;

namespace ZendeVio.Tests.Web;

/// <summary> Product ranking, advertisements by position, news list and item, fixed page. </summary>
public class ContentTests : IClassFixture<WebFactory>
{
    private readonly WebFactory _web;
    public ContentTests(WebFactory web) => _web = web;

    private static JsonElement Json(string s) => JsonDocument.Parse(s).RootElement;

    [Fact]
    public async Task RankingListsRankedProductsOnTheShelfInRankingOrderWithStock()
    {
        var category = await TestData.NewCategory();
        var freightType = await TestData.NewFreightType();
        var (first, second, off) = (await TestData.NewProduct(category.Id, freightType.Id), await TestData.NewProduct(category.Id, freightType.Id),
            await TestData.NewProduct(category.Id, freightType.Id, status: 0));
        await TestData.NewStocks(second.Id, 2);
        // The lowest Sort comes first, so first precedes second; the inactive product, lowest of
        // all, is left out.
        await TestData.Add(new ProductRanking { MainId = second.Id, Sort = -1_000_000_001 });
        await TestData.Add(new ProductRanking { MainId = first.Id, Sort = -1_000_000_002 });
        await TestData.Add(new ProductRanking { MainId = off.Id, Sort = -1_000_000_003 });

        // Rows are narrowed to this test's category so other rankings in the database do not
        // interfere.
        var ranking = Json(await _web.CreateClient().GetStringAsync("/api/ProductRanking/GetList")).EnumerateArray()
            .Where(p => p.GetProperty("categoryId").GetInt64() == category.Id).ToList();
        Assert.Equal(new[] { first.Id, second.Id }, ranking.Select(p => p.GetProperty("id").GetInt64()));
        // first has no stock and reports 0; second reports its 2.
        Assert.Equal(new[] { 0, 2 }, ranking.Select(p => p.GetProperty("availableQty").GetInt32()));
    }

    [Fact]
    public async Task AdvertisementsNewsAndPagesShowOnlyWhatIsPublishedNow()
    {
        var now = DateTime.Now;
        // A random position makes the ad list hold only this test's rows.
        var position = Random.Shared.Next(100000, int.MaxValue);
        Advertisement Ad(int sort, short status = 1, DateTime? start = null, DateTime? end = null) => new()
        { PositionId = position, Sort = sort, Title = TestData.Unique("Ad"), Content = "c", PcImgSrc = "pc.jpg", MobileImgSrc = "m.jpg", ImgAlt = "a", Link = "/", Status = status, StartDatetime = start, EndDatetime = end };
        // late has Sort 2 and a window around now; early has Sort 1 and no window at all. Both
        // show, early first, so a null start or end leaves that side open.
        var (late, early) = (await TestData.Add(Ad(2, start: now.AddDays(-1), end: now.AddDays(1))), await TestData.Add(Ad(1)));
        await TestData.AddRange(Ad(0, status: 0), Ad(0, start: now.AddDays(1)), Ad(0, end: now.AddMinutes(-1)));
        var client = _web.CreateClient();
        var ads = Json(await client.GetStringAsync($"/api/Advertisement/GetList?position={position}"));
        Assert.Equal(new[] { early.Id, late.Id }, ads.EnumerateArray().Select(a => a.GetProperty("id").GetInt64()));
        Assert.Equal("pc.jpg", ads[0].GetProperty("pcImgSrc").GetString());

        // Sorted first of all news (a Sort lower than any earlier run's), so the pages below hold these rows.
        var top = -1_000_000_000 - 4 * (int)(DateTime.UtcNow - new DateTime(2026, 1, 1)).TotalSeconds;
        // Item adds 0 to 3 to top, and top falls by 4 for each second elapsed, so rows of runs a
        // second or more apart cannot interleave.
        News Item(int sort, short status = 1, DateTime? start = null, DateTime? end = null) => new()
        { Sort = top + sort, Title = TestData.Unique("News"), Brief = "b", Content = "content", ImgSrc = "n.jpg", IssueDate = now, Status = status, StartDatetime = start, EndDatetime = end };
        var news = new[] { Item(1), Item(2), Item(3) };
        await TestData.AddRange(news);
        // Offset 0 would put these ahead of news[0]; page 1 holding news[0] and news[1] shows they
        // are filtered out.
        var hidden = new[] { Item(0, status: 0), Item(0, start: now.AddDays(1)), Item(0, end: now.AddMinutes(-1)) };
        await TestData.AddRange(hidden);
        // With pageSize 2, page 2 holds only the third item.
        var page1 = Json(await client.GetStringAsync("/api/News/GetList?currentPage=1&pageSize=2"));
        var page2 = Json(await client.GetStringAsync("/api/News/GetList?currentPage=2&pageSize=2"));
        Assert.Equal(new[] { news[0].Id, news[1].Id }, page1.GetProperty("list").EnumerateArray().Select(n => n.GetProperty("id").GetInt64()));
        Assert.Equal(news[2].Id, page2.GetProperty("list")[0].GetProperty("id").GetInt64());
        Assert.Equal(2, page2.GetProperty("pager").GetProperty("currentPage").GetInt32());
        Assert.Equal("content", Json(await client.GetStringAsync($"/api/News/GetOne?id={news[1].Id}")).GetProperty("content").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"/api/News/GetOne?id={hidden[0].Id}")).StatusCode);

        var page = await TestData.Add(new FixPage { Title = TestData.Unique("About"), Content = "<p>about us</p>", Status = 1 });
        var draft = await TestData.Add(new FixPage { Title = TestData.Unique("Draft"), Content = "x", Status = 0 });
        var shown = Json(await client.GetStringAsync($"/api/FixPage/GetOne?id={page.Id}"));
        Assert.Equal(page.Title, shown.GetProperty("title").GetString());
        // The content comes back unchanged, markup included.
        Assert.Equal("<p>about us</p>", shown.GetProperty("content").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"/api/FixPage/GetOne?id={draft.Id}")).StatusCode);
    }
}
