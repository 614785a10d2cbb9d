/*
 * Ties DataServer to SQL Server: NewConnection returns a new SqlConnection on the base class's
 * ConnectionString.
 */
using System.Data.SqlClient;

namespace GST.Core.AccessControl
{
    /// <summary>The casino's SQL Server database.</summary>
    public class MsSQLServer : DataServer
    {
        public MsSQLServer(string dsn) : base(dsn)
        {
        }

        protected override SqlConnection NewConnection()
        {
            return new SqlConnection(ConnectionString);
        }
    }
}
