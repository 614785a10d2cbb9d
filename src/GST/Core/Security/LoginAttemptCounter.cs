using System;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.Security
{
    /// <summary>Failed logins of each client, a row of dbo.ClientLoginAttempts while there are any.</summary>
    public static class LoginAttemptCounter
    {
        public static void ResetLoginAttempts(long idClient)
        {
            new MsSQLServer(DataAccess.DSN).ExecuteSQL("DELETE FROM dbo.ClientLoginAttempts WHERE IdClient = " + idClient);
        }

        /// <summary>Counts one more failed login; true when the client has reached the limit.</summary>
        public static bool RegisterFailedLogin(long idClient, short maxAttempts)
        {
            object attempts = new MsSQLServer(DataAccess.DSN).GetScalarSQL(string.Format(
                "UPDATE dbo.ClientLoginAttempts SET Attempts = Attempts + 1 WHERE IdClient = {0}; " +
                "INSERT INTO dbo.ClientLoginAttempts (IdClient, Attempts) SELECT {0}, 1 " +
                "WHERE NOT EXISTS (SELECT 1 FROM dbo.ClientLoginAttempts WHERE IdClient = {0}); " +
                "SELECT Attempts FROM dbo.ClientLoginAttempts WHERE IdClient = {0}", idClient));
            return Convert.ToInt32(attempts) >= maxAttempts;
        }
    }
}
