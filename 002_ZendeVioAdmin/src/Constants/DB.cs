/*
 * Holds the HttpContext item keys and the connection-string key name, plus Ws.ScopedDB, which
 * creates one DBContext on first use in a request and stores it in that request's Items, so every
 * later access in the same request gets the same context.
 */
using ZendeVio.Admin.Helpers;
using ZendeVio.Infrastructure;

namespace ZendeVio.Admin.Constants
{
    public class DB
    {
        //HttpContext
        public const string Transient = "TransientDBContext";
        public const string Scoped = "ScopedDBContext";

        //ConnectionString
        public const string ConnectionString = "ConnectionString";
    }

    public class Ws
    {
        #region DB

        public static DBContext ScopedDB
        {
            get
            {
                if (Velvevio.HttpContext.Current.Items[DB.Scoped] == null)
                {
                    Velvevio.HttpContext.Current.Items[DB.Scoped] = ZendeVio.Admin.Helpers.DBHelper.GetDBContext();
                }
                return (DBContext)Velvevio.HttpContext.Current.Items[DB.Scoped];
            }
        }

        #endregion
    }
}
