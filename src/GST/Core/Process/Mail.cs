/*
 * Reads the outgoing mail settings from dbo.MailSettings. Load uses the first row the query
 * returns and throws when the table is empty.
 */
using System;
using System.Data.SqlClient;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.Process
{
    /// <summary>The outgoing mail server of the casino, the row of dbo.MailSettings.</summary>
    public class Mail
    {
        public string MailDirection { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public bool UseCredentials { get; set; }
        public string UserCredentials { get; set; }
        public string Password { get; set; }

        public static Mail Load()
        {
            using (SqlDataReader r = new MsSQLServer(DataAccess.DSN).GetReaderSQL("SELECT * FROM dbo.MailSettings"))
            {
                if (!r.Read())
                    throw new InvalidOperationException("Mail settings missing");
                // MailDirection and Host are cast with (string), so a NULL in either throws
                // InvalidCastException, as does a NULL Port in Convert.ToInt32. UserCredentials
                // and Password become null instead.
                return new Mail
                {
                    MailDirection = (string)r["MailDirection"],
                    Host = (string)r["Host"],
                    Port = Convert.ToInt32(r["Port"]),
                    UseCredentials = Convert.ToBoolean(r["UseCredentials"]),
                    UserCredentials = r["UserCredentials"] as string,
                    Password = r["Password"] as string
                };
            }
        }
    }
}
