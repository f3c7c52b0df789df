/*
 * Creates a new, unopened SQL Server connection from the configured connection string on each
 * call.
 */
using System.Data.Common;
using System.Data.SqlClient;

namespace Dradelor.Extensions.Common
{
    public static class DbConnectionBuilder
    {
        public static DbConnection GetNew()
        {
            return new SqlConnection(AppSettings.ConnectionString);
        }
    }
}
