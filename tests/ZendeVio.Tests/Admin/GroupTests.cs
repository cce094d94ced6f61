/*
 * Exercises the group administration API end to end, using an admin client from the shared
 * AdminFactory fixture. It covers creating and renaming groups, granting permission codes to a
 * group or straight to a member, and adding members to groups. Each test makes its own uniquely
 * named group and member, so tests sharing the fixture do not collide. Each test then checks both
 * the stored lists and what a member can reach. After every rights change the member signs in
 * again before its access is checked.
 */
using System.Net;
using Xunit;

namespace ZendeVio.Tests.Admin;

/// <summary> Groups, group and member permission codes, member groups. </summary>
public class GroupTests : IClassFixture<AdminFactory>
{
    private readonly AdminFactory _admin;
    public GroupTests(AdminFactory admin) => _admin = admin;

    /// <summary>
    /// Lists every group and picks the one whose name matches; Single throws if the name is missing
    /// or appears twice.
    /// </summary>
    private static async Task<long> GroupId(HttpClient client, string name) =>
        (await client.Json("/api/GroupMain/GetList")).EnumerateArray().Single(g => g.GetProperty("name").GetString() == name).GetProperty("id").GetInt64();

    [Fact]
    public async Task GroupCodeLetsItsMembersReachThatCodeOnly()
    {
        var client = await _admin.SignedIn();
        var (memberId, username) = await client.NewMember();
        var name = TestData.Unique("grp");
        await client.Send(HttpMethod.Post, "/api/GroupMain/Create", new { name });
        var groupId = await GroupId(client, name);
        // The code is granted twice on purpose: the list below still reads [600] and authCount is
        // 1, so a repeated grant adds nothing.
        await client.Send(HttpMethod.Post, "/api/GroupAuth/Update", new { groupId, authId = 600, isChecked = true });
        await client.Send(HttpMethod.Post, "/api/GroupAuth/Update", new { groupId, authId = 600, isChecked = true });
        await client.Send(HttpMethod.Post, "/api/MemberGroup/Update", new { memberId, groupId, isChecked = true });
        // The lists come back as raw JSON arrays of ids, so an exact string comparison checks both
        // the content and that nothing else is present.
        Assert.Equal("[600]", await client.GetStringAsync("/api/GroupAuth/GetList?groupId=" + groupId));
        Assert.Equal($"[{memberId}]", await client.GetStringAsync("/api/MemberGroup/GetList?groupId=" + groupId));
        var row = (await client.Json("/api/GroupMain/GetList")).EnumerateArray().Single(g => g.GetProperty("id").GetInt64() == groupId);
        // The list row carries aggregated counts: one code and one member give (1, 1).
        Assert.Equal((1, 1), (row.GetProperty("authCount").GetInt32(), row.GetProperty("memberCount").GetInt32()));

        // Signs in with the password NewMember gives the member. With only the group's code, News
        // is reachable while the Member and GroupMain lists are refused with 401.
        var member = await _admin.SignedIn(username, "Pass1234");
        Assert.Equal(HttpStatusCode.OK, (await member.GetAsync("/api/News/GetList?currentPage=1&pageSize=5")).StatusCode);
        Assert.Equal(401, await member.Refused(HttpMethod.Get, "/api/Member/GetList?currentPage=1&pageSize=5"));
        Assert.Equal(401, await member.Refused(HttpMethod.Get, "/api/GroupMain/GetList"));

        // the code taken from the group, the member's own code still counts
        await client.Send(HttpMethod.Post, "/api/GroupAuth/Update", new { groupId, authId = 600, isChecked = false });
        // Once the group has lost 600, a code granted straight to the member (300) must still
        // apply on its own.
        await client.Send(HttpMethod.Post, "/api/MemberAuth/Update", new { memberId, authId = 300, isChecked = true });
        Assert.Equal("[300]", await client.GetStringAsync("/api/MemberAuth/GetList?memberId=" + memberId));
        // A fresh sign-in reflects the new rights: News is now refused and GroupMain answers OK,
        // so only code 300 governs access.
        member = await _admin.SignedIn(username, "Pass1234");
        Assert.Equal(401, await member.Refused(HttpMethod.Get, "/api/News/GetList?currentPage=1&pageSize=5"));
        Assert.Equal(HttpStatusCode.OK, (await member.GetAsync("/api/GroupMain/GetList")).StatusCode);
        // Revoking the member's own code leaves its code list empty again.
        await client.Send(HttpMethod.Post, "/api/MemberAuth/Update", new { memberId, authId = 300, isChecked = false });
        Assert.Equal("[]", await client.GetStringAsync("/api/MemberAuth/GetList?memberId=" + memberId));
    }

    [Fact]
    public async Task GroupNamesAreUniqueAndDeleteDropsMemberships()
    {
        var client = await _admin.SignedIn();
        var (memberId, _) = await client.NewMember();
        var name = TestData.Unique("grp");
        await client.Send(HttpMethod.Post, "/api/GroupMain/Create", new { name });
        // A second create with the same name is refused, and Refused reports 700.
        Assert.Equal(700, await client.Refused(HttpMethod.Post, "/api/GroupMain/Create", new { name }));
        var id = await GroupId(client, name);
        // Renames through PATCH. Get then shows the new name, with the signed-in admin's display
        // name 預設管理員 as modifierName.
        await client.Send(HttpMethod.Patch, "/api/GroupMain/Update", new { id, name = name + "b" });
        var item = await client.Json("/api/GroupMain/Get?id=" + id);
        Assert.Equal((name + "b", "預設管理員"), (item.GetProperty("name").GetString(), item.GetProperty("modifierName").GetString()));
        await client.Send(HttpMethod.Post, "/api/MemberGroup/Update", new { memberId, groupId = id, isChecked = true });

        // Deleting removes the group itself, so Get gives 404, and also its memberships, so
        // MemberGroup lists nothing for that id.
        await client.Send(HttpMethod.Delete, "/api/GroupMain/Delete?id=" + id);
        Assert.Equal(404, await client.Refused(HttpMethod.Get, "/api/GroupMain/Get?id=" + id));
        Assert.Equal("[]", await client.GetStringAsync("/api/MemberGroup/GetList?groupId=" + id));
        // The renamed name can be reused once the old group is gone, so uniqueness only covers
        // existing groups. Updating the deleted id still gives 404 and renames nothing.
        await client.Send(HttpMethod.Post, "/api/GroupMain/Create", new { name = name + "b" });
        Assert.Equal(404, await client.Refused(HttpMethod.Patch, "/api/GroupMain/Update", new { id, name }));
    }
}
