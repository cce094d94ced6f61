using Microsoft.EntityFrameworkCore;
using ZendeVio.Infrastructure;

namespace ZendeVio.Tests;

/// <summary>
/// The test database that tests/run.sh loads (db/start.sh with ZV_DB=zendevio_test); ZV_TEST_DB overrides it.
/// </summary>
public static class TestDb
{
    public static readonly string ConnectionString = Environment.GetEnvironmentVariable("ZV_TEST_DB")
        ?? "Host=127.0.0.1;Port=55432;Database=zendevio_test;Username=postgres;Password=postgres";

    public static DBContext Context()
    {
        // As Dependencies.ConfigureServices does, before the first Npgsql use.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        return new DBContext(new DbContextOptionsBuilder<DBContext>().UseNpgsql(ConnectionString).Options);
    }
}
