/*
 * Checks the Entity Framework context against the test database schema. Every DbSet must be
 * queryable, and a local DateTime must round-trip unchanged through its column.
 */
using System.Collections;
using Microsoft.EntityFrameworkCore;
using ZendeVio.Core.Entities;
using ZendeVio.Infrastructure;
using ZendeVio.Infrastructure.Data.Repositories;
using Xunit;

namespace ZendeVio.Tests.Core;

public class DatabaseTests
{
    [Fact]
    public void EveryDbSetReadsFromTheLoadedSchema()
    {
        using var db = TestDb.Context();
        // Finds the DbSets by reflection. The count guard makes sure the search did not come back
        // nearly empty.
        var sets = typeof(DBContext).GetProperties().Where(p => p.PropertyType.IsGenericType
            && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)).ToList();
        Assert.True(sets.Count > 80);
        var failed = new List<string>();
        foreach (var set in sets)
        {
            // Enumerating forces one query per set. Errors are gathered rather than thrown, so a
            // single run names every failing set.
            try { foreach (var _ in (IEnumerable)set.GetValue(db)) { } }
            catch (Exception ex) { failed.Add($"{set.Name}: {ex.Message}"); }
        }
        Assert.Empty(failed);
    }

    [Fact]
    public async Task LocalTimeIsWrittenAndReadBackAsTimestampWithoutTimeZone()
    {
        var when = new DateTime(2026, 12, 15, 9, 30, 15, DateTimeKind.Local);
        long id;
        using (var db = TestDb.Context())
        {
            var log = await new EFRepository<ExceptionLog>(db).AddAsync(new ExceptionLog { Source = "timestamp test", ModifyDatetime = when }, 0);
            id = log.Id;
        }
        // A second context reads the row from the database, not from the first context's tracked
        // entity.
        using (var db = TestDb.Context())
        {
            var back = await db.ExceptionLog.SingleAsync(r => r.Id == id);
            // The "s" format compares date and time to the second and ignores DateTimeKind.
            Assert.Equal(when.ToString("s"), back.ModifyDatetime.Value.ToString("s"));
        }
    }
}
