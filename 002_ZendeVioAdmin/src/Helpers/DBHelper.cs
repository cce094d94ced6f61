/*
 * Builds a new PostgreSQL DBContext from the shared connection string on each call. The caller
 * owns the returned context.
 */
using ZendeVio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Velvevio;

namespace ZendeVio.Admin.Helpers
{
    public class DBHelper
    {
        public static DBContext GetDBContext()
        {
            var optionsBuilder = new DbContextOptionsBuilder<DBContext>();

            optionsBuilder.UseNpgsql(Velvevio.WU.DBConnectionString);

            return new DBContext(optionsBuilder.Options);
        }
    }

}
