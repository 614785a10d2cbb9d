using System;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.Security
{
    /// <summary>Failed logins of each client, kept in dbo.ClientOptions.LoginAttempts.</summary>
    public static class LoginAttemptCounter
    {
        public static void ResetLoginAttempts(long idClient)
        {
            new MsSQLServer(DataAccess.DSN).ExecuteSQL("UPDATE dbo.ClientOptions SET LoginAttempts = 0 WHERE IdClient = " + idClient);
        }

        /// <summary>Counts one more failed login; true when the client has reached the limit.</summary>
        public static bool RegisterFailedLogin(long idClient, short maxAttempts)
        {
            object attempts = new MsSQLServer(DataAccess.DSN).GetScalarSQL(
                "UPDATE dbo.ClientOptions SET LoginAttempts = LoginAttempts + 1 WHERE IdClient = " + idClient +
                "; SELECT LoginAttempts FROM dbo.ClientOptions WHERE IdClient = " + idClient);
            return attempts != null && Convert.ToInt32(attempts) >= maxAttempts;
        }
    }
}
