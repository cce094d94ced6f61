/*
 * Exercises the SysConfig and SysMenu endpoints as the seeded administrator. The settings test
 * reads and changes rows by id and by key, shows that a row stored with Modiable false keeps its
 * value, and ties SYSTEM_NAME to the open GetSystemName endpoint, putting the name back
 * afterwards. The menu test builds a folder with two links and walks the returned tree with Node
 * to check nesting, levels and sort order. It then deletes from the bottom up, because a folder
 * that still has children is refused.
 */
using System.Text.Json;
using Xunit;
using ZendeVio.Core.Entities;

namespace ZendeVio.Tests.Admin;

/// <summary> System settings, the back-office menu and the system name. </summary>
public class ConfigMenuTests : IClassFixture<AdminFactory>
{
    private readonly AdminFactory _admin;
    public ConfigMenuTests(AdminFactory admin) => _admin = admin;

    /// <summary>
    /// Fetches the whole settings list and picks the one row with this key. Single throws if the
    /// key is missing or repeated, so unique keys keep the lookup one-to-one.
    /// </summary>
    private static async Task<JsonElement> Config(HttpClient client, string key) =>
        (await client.Json("/api/SysConfig/GetList")).EnumerateArray().Single(c => c.GetProperty("key").GetString() == key);

    [Fact]
    public async Task SettingsAreCreatedReadUpdatedAndTheSystemNameFollowsItsValue()
    {
        var client = await _admin.SignedIn();
        var key = TestData.Unique("cfg");
        await client.Send(HttpMethod.Post, "/api/SysConfig/Create", new { key, value = "v1", memo = "m", modiable = false });
        var row = await Config(client, key);
        var id = row.GetProperty("id").GetInt64();
        // Create was sent modiable false, yet the stored row reads true, so the flag given to
        // Create is not what gets stored.
        Assert.True(row.GetProperty("modiable").GetBoolean());
        Assert.Equal("v1", (await client.Json("/api/SysConfig/Get?id=" + id)).GetProperty("value").GetString());
        await client.Send(HttpMethod.Patch, "/api/SysConfig/Update", new { id, key, value = "v2", memo = "m2" });
        Assert.Equal("m2", (await client.Json("/api/SysConfig/Get?id=" + id)).GetProperty("memo").GetString());
        // UpdateValue finds the row by key and changes only its value; the memo set by the
        // previous Update stays m2.
        await client.Send(HttpMethod.Patch, "/api/SysConfig/UpdateValue", new { key, value = "v3" });
        Assert.Equal(("v3", "m2"), ((await client.Json("/api/SysConfig/Get?id=" + id)).GetProperty("value").GetString(), (await Config(client, key)).GetProperty("memo").GetString()));
        Assert.Equal(404, await client.Refused(HttpMethod.Patch, "/api/SysConfig/UpdateValue", new { key = key + "x", value = "v" }));

        // a locked row keeps its value
        var locked = await TestData.Add(new SysConfig { Key = TestData.Unique("lock"), Value = "fixed", Modiable = false });
        // The row is added straight to the database because Create stores Modiable true. Neither
        // Update nor UpdateValue then changes its value.
        await client.Send(HttpMethod.Patch, "/api/SysConfig/Update", new { id = locked.Id, key = locked.Key, value = "changed" });
        await client.Send(HttpMethod.Patch, "/api/SysConfig/UpdateValue", new { key = locked.Key, value = "changed" });
        Assert.Equal("fixed", (await client.Json("/api/SysConfig/Get?id=" + locked.Id)).GetProperty("value").GetString());

        var name = (await Config(client, "SYSTEM_NAME")).GetProperty("value").GetString();
        Assert.Equal(name, await client.GetStringAsync("/api/Openness/GetSystemName"));
        // SYSTEM_NAME is a shared row that other tests read, so the finally block restores the
        // original value even when the assertion fails.
        try
        {
            await client.Send(HttpMethod.Patch, "/api/SysConfig/UpdateValue", new { key = "SYSTEM_NAME", value = name + "-t" });
            Assert.Equal(name + "-t", await client.GetStringAsync("/api/Openness/GetSystemName"));
        }
        finally { await client.Send(HttpMethod.Patch, "/api/SysConfig/UpdateValue", new { key = "SYSTEM_NAME", value = name }); }

        // settings are for 系統管理員 only; the system name for anyone signed in
        var member = await _admin.SignedIn((await client.NewMember()).username, "Pass1234");
        Assert.Equal(401, await member.Refused(HttpMethod.Get, "/api/SysConfig/GetList"));
        Assert.Equal(name, await member.GetStringAsync("/api/Openness/GetSystemName"));
        // A client that is not signed in gets 401 even for the system name.
        Assert.Equal(401, await (await _admin.SignedIn(null)).Refused(HttpMethod.Get, "/api/Openness/GetSystemName"));
    }

    /// <summary>
    /// Depth-first search of the menu tree for the first node with this name, descending into every
    /// node's children array. When nothing matches it returns default(JsonElement), whose ValueKind
    /// is Undefined, so callers test that kind instead of null. Every node must carry a children
    /// property, or GetProperty throws.
    /// </summary>
    private static JsonElement Node(JsonElement nodes, string name)
    {
        foreach (var n in nodes.EnumerateArray())
        {
            if (n.GetProperty("name").GetString() == name) return n;
            var found = Node(n.GetProperty("children"), name);
            if (found.ValueKind != JsonValueKind.Undefined) return found;
        }
        return default;
    }

    [Fact]
    public async Task MenuTreeNestsOrdersAndKeepsFoldersWithLiveChildren()
    {
        var client = await _admin.SignedIn();
        var folder = TestData.Unique("menu");
        // parentFolder 0 puts the folder at the top level, where the tree reports treeLevel 1.
        await client.Send(HttpMethod.Post, "/api/SysMenu/Create", new { type = "folder", name = folder, parentFolder = 0, authId = 600, sort = 1 });
        var folderId = Node(await client.Json("/api/SysMenu/GetMenuTrees"), folder).GetProperty("id").GetInt64();
        await client.Send(HttpMethod.Post, "/api/SysMenu/Create", new { type = "link", name = folder + "b", parentFolder = folderId, link = "/News", authId = 600, sort = 2 });
        await client.Send(HttpMethod.Post, "/api/SysMenu/Create", new { type = "link", name = folder + "a", parentFolder = folderId, link = "/Ad", authId = 500, sort = 3 });

        var tree = Node(await client.Json("/api/SysMenu/GetMenuTrees"), folder);
        Assert.Equal(1, tree.GetProperty("treeLevel").GetInt32());
        var children = tree.GetProperty("children").EnumerateArray().ToList();
        // Children come back by sort, not by name: b (sort 2) comes before a (sort 3).
        Assert.Equal(new[] { folder + "b", folder + "a" }, children.Select(c => c.GetProperty("name").GetString()));
        Assert.Equal(2, children[0].GetProperty("treeLevel").GetInt32());
        var childId = children[1].GetProperty("id").GetInt64();

        // Lowering a's sort to 1 moves it ahead of b (sort 2) in the rebuilt tree.
        await client.Send(HttpMethod.Patch, "/api/SysMenu/Update", new { id = childId, type = "link", name = folder + "a", parentFolder = folderId, link = "/Ad", authId = 500, sort = 1 });
        Assert.Equal(1, (await client.Json("/api/SysMenu/Get?id=" + childId)).GetProperty("sort").GetInt32());
        Assert.Equal(folder + "a", Node(await client.Json("/api/SysMenu/GetMenuTrees"), folder).GetProperty("children")[0].GetProperty("name").GetString());

        // The folder still has two children, so deleting it is refused with 630. Once the children
        // are deleted, the same call goes through.
        Assert.Equal(630, await client.Refused(HttpMethod.Delete, "/api/SysMenu/Delete?id=" + folderId));
        foreach (var c in children) await client.Send(HttpMethod.Delete, "/api/SysMenu/Delete?id=" + c.GetProperty("id").GetInt64());
        await client.Send(HttpMethod.Delete, "/api/SysMenu/Delete?id=" + folderId);
        // An Undefined result shows the folder is gone from the tree. A later Get, and a Delete of
        // a negative id, both answer 404.
        Assert.Equal(JsonValueKind.Undefined, Node(await client.Json("/api/SysMenu/GetMenuTrees"), folder).ValueKind);
        Assert.Equal(404, await client.Refused(HttpMethod.Get, "/api/SysMenu/Get?id=" + folderId));
        Assert.Equal(404, await client.Refused(HttpMethod.Delete, "/api/SysMenu/Delete?id=-5"));
    }
}
