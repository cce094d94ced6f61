/*
 * Exercises member administration end to end over HTTP, using clients from the shared AdminFactory
 * fixture: signed in as the seeded admin, signed in as a new member, or anonymous. Each test makes
 * a unique username, so its list lookups match exactly one row even though the database is shared.
 * Failures are checked by the numeric code that Refused returns. The CreateAdmin test also edits
 * the database directly to take the seeded admin's username away for a while, and its finally
 * block always gives that name back.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Xunit;
using ZendeVio.Core.Entities;
using ZendeVio.Infrastructure.Data.Repositories;

namespace ZendeVio.Tests.Admin;

/// <summary> CreateAdmin, members and member passwords. </summary>
public class MemberTests : IClassFixture<AdminFactory>
{
    private readonly AdminFactory _admin;
    public MemberTests(AdminFactory admin) => _admin = admin;

    /// <summary>
    /// Walks one member through its whole life; each step depends on the one before, so the order
    /// of calls is fixed.
    /// </summary>
    [Fact]
    public async Task MemberIsCreatedListedReadUpdatedSignsInAndIsDeleted()
    {
        var client = await _admin.SignedIn();
        var username = TestData.Unique("mem");
        await client.Send(HttpMethod.Post, "/api/Member/Create", new { username, password = "First123", name = "Member A", email = username + "@example.test", status = 1 });

        // The keyword is the unique username, so Single and a total of 1 both hold; a second match
        // would fail the test.
        var list = await client.Json($"/api/Member/GetList?currentPage=1&pageSize=10&keyword={username}");
        var row = list.GetProperty("list").EnumerateArray().Single();
        var id = row.GetProperty("id").GetInt64();
        Assert.Equal(1, list.GetProperty("pager").GetProperty("totalRecord").GetInt32());
        Assert.False(row.GetProperty("isAdminAccount").GetBoolean());

        var item = await client.Json("/api/Member/Get?id=" + id);
        Assert.Equal("Member A", item.GetProperty("name").GetString());
        // The creator name is checked against the seeded admin's display name, because the default
        // client created this member.
        Assert.Equal("預設管理員", item.GetProperty("creatorName").GetString());

        // password2 sets a new password; signing in with it below proves the change was stored.
        await client.Send(HttpMethod.Patch, "/api/Member/Update", new { id, name = "Member B", status = 1, password2 = "Second456" });
        Assert.Equal("Member B", (await client.Json("/api/Member/Get?id=" + id)).GetProperty("name").GetString());
        await _admin.SignedIn(username, "Second456");

        await client.Send(HttpMethod.Delete, "/api/Member/Delete?id=" + id);
        // After deletion Get answers 404, and the removed account is refused with 670 when it
        // signs in with its last password.
        Assert.Equal(404, await client.Refused(HttpMethod.Get, "/api/Member/Get?id=" + id));
        var anon = await _admin.SignedIn(null);
        Assert.Equal(670, await anon.Refused(HttpMethod.Post, "/api/Auth/Login", new { username, password = "Second456" }));
    }

    [Fact]
    public async Task PasswordsMustBeComplexAndOwnChangeChecksTheOldOne()
    {
        var client = await _admin.SignedIn();
        var username = TestData.Unique("pw");
        // Letters only, digits only, four characters, and a 16-character mix are each refused with
        // 651.
        foreach (var weak in new[] { "abcdefg", "1234567", "a1b2", "abcdefgh12345678" })
            Assert.Equal(651, await client.Refused(HttpMethod.Post, "/api/Member/Create", new { username, password = weak, name = "P", status = 1 }));
        // A blank password gets a different code, 470, from the weak ones.
        Assert.Equal(470, await client.Refused(HttpMethod.Post, "/api/Member/Create", new { username, password = " ", name = "P", status = 1 }));
        await client.Send(HttpMethod.Post, "/api/Member/Create", new { username, password = "Good123", name = "P", status = 1 });
        // Creating the same username a second time is refused with 701.
        Assert.Equal(701, await client.Refused(HttpMethod.Post, "/api/Member/Create", new { username, password = "Good123", name = "P", status = 1 }));
        var id = (await client.Json($"/api/Member/GetList?currentPage=1&pageSize=10&keyword={username}")).GetProperty("list")[0].GetProperty("id").GetInt64();
        Assert.Equal(651, await client.Refused(HttpMethod.Patch, "/api/Member/Update", new { id, name = "P", status = 1, password2 = "short" }));

        // a member may change only their own password; it needs the rights of 帳號管理 (200)
        var member = await _admin.SignedIn(username, "Good123");
        // Without right 200, the member's change of their own password is refused with 401 even
        // though the old password is correct.
        Assert.Equal(401, await member.Refused(HttpMethod.Patch, "/api/Member/UpdatePw", new { originalPW = "Good123", newPW = "Next789", confirmPW = "Next789" }));
        await client.Send(HttpMethod.Post, "/api/MemberAuth/Update", new { memberId = id, authId = 200, isChecked = true });
        // A fresh sign-in follows the grant; from here on the refusals come from the password
        // checks, not 401.
        member = await _admin.SignedIn(username, "Good123");
        // Checked in turn: a wrong old password gives 650, a mismatched confirmation 660, and a
        // new password without digits 651.
        Assert.Equal(650, await member.Refused(HttpMethod.Patch, "/api/Member/UpdatePw", new { originalPW = "Wrong123", newPW = "Next789", confirmPW = "Next789" }));
        Assert.Equal(660, await member.Refused(HttpMethod.Patch, "/api/Member/UpdatePw", new { originalPW = "Good123", newPW = "Next789", confirmPW = "Next780" }));
        Assert.Equal(651, await member.Refused(HttpMethod.Patch, "/api/Member/UpdatePw", new { originalPW = "Good123", newPW = "nodigits", confirmPW = "nodigits" }));
        await member.Send(HttpMethod.Patch, "/api/Member/UpdatePw", new { originalPW = "Good123", newPW = "Next789", confirmPW = "Next789" });
        // Signing in with the new password proves the change was stored.
        await _admin.SignedIn(username, "Next789");
    }

    [Fact]
    public async Task CreateAdminRefusesWhileAnAdminLivesElseCreatesOneThatSignsIn()
    {
        var client = await _admin.SignedIn();
        // Because the seeded admin exists, even the signed-in admin is refused with 701; an
        // anonymous caller gets 401.
        Assert.Equal(701, await client.Refused(HttpMethod.Get, "/api/CreateAdmin/Create"));
        Assert.Equal(401, await (await _admin.SignedIn(null)).Refused(HttpMethod.Get, "/api/CreateAdmin/Create"));

        // with the seeded admin renamed for a moment, the call makes a new "admin" with right 1 and the default password
        using var db = TestDb.Context();
        var members = new EFRepository<Member>(db);
        var seeded = await members.FirstOrDefaultAsync(m => m.Id == 1);
        // The unique name moves the seeded row out of the way while the call runs; the finally
        // block puts "admin" back.
        var moved = TestData.Unique("admin$");
        seeded.Username = moved;
        await db.SaveChangesAsync();
        try
        {
            await client.Send(HttpMethod.Get, "/api/CreateAdmin/Create");
            // Single also proves that the call made exactly one live "admin".
            var made = await members.ReadOnly().SingleAsync(m => m.Username == "admin" && m.DeleteDatetime == null);
            // The new admin holds right 1 and no other.
            Assert.Equal(new[] { 1 }, await db.Set<MemberAuth>().Where(a => a.MemberId == made.Id).Select(a => a.AuthId).ToArrayAsync());
            var fresh = await _admin.SignedIn("admin", "CHANGE_ME_DEFAULT_PASSWORD");
            Assert.Equal(made.Id, (await fresh.Json("/api/Auth/Me")).GetProperty("id").GetInt64());
            await fresh.Send(HttpMethod.Delete, "/api/Member/Delete?id=" + made.Id);
        }
        finally
        {
            // This query runs while the seeded row still carries the moved name, so it finds only
            // rows the call made. For example, an "admin" left live when an assertion fails before
            // the delete is renamed and marked deleted, and the same save hands the name back to
            // the seeded row.
            var stray = await members.Where(m => m.Username == "admin" && m.DeleteDatetime == null).ToListAsync();
            foreach (var m in stray) { m.Username = "x$admin"; m.DeleteDatetime = DateTime.Now; }
            seeded.Username = "admin";
            await db.SaveChangesAsync();
        }
    }
}
