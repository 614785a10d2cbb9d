/*
 * Keeps a client's option flags, read from and written to dbo.ClientOptions with SQL text built
 * through DataServer. Load fills the flags from the row, or leaves the defaults that the property
 * initializers set. Create inserts a row and Update rewrites every flag. Both take their columns
 * from the Columns list and their values from Values(), and pair them by position. UpdateOnLine
 * writes only the Online flag.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.CasinoOnline
{
    /// <summary>What a client may do and its account's state, a row of dbo.ClientOptions.</summary>
    public class ClientOptions
    {
        public long IdClient { get; private set; }
        /// <summary>
        /// A client with no row reads as active and able to deposit, deposit by card and collect;
        /// every other flag starts false.
        /// </summary>
        public bool Active { get; set; } = true;
        public bool Closed { get; set; }
        public bool Bloqued { get; set; }
        public bool Disabled { get; set; }
        public bool TermsAccepted { get; set; }
        public bool Online { get; set; }
        public bool CanDeposit { get; set; } = true;
        public bool CanDepositCC { get; set; } = true;
        public bool CanCollect { get; set; } = true;
        public bool ThirdPartyDebitCard { get; set; }
        public bool ThirdPartyCreditCard { get; set; }

        public ClientOptions()
        {
        }

        /// <summary>The options of the client; the defaults when it has none yet.</summary>
        public ClientOptions(long idClient)
        {
            // Goes through Load, so a client with no row still gets its IdClient set and keeps the
            // defaults.
            Load(idClient, new MsSQLServer(DataAccess.DSN));
        }

        public void Load(long idClient, DataServer ds)
        {
            IdClient = idClient;
            using (SqlDataReader r = ds.GetReaderSQL("SELECT * FROM dbo.ClientOptions WHERE IdClient = " + idClient))
            {
                // With no row the flags stay as they are: the defaults on a new object, or the
                // values of an earlier Load when the object is reused.
                if (!r.Read())
                    return;
                Active = Convert.ToBoolean(r["Active"]);
                Closed = Convert.ToBoolean(r["Closed"]);
                Bloqued = Convert.ToBoolean(r["Bloqued"]);
                Disabled = Convert.ToBoolean(r["Disabled"]);
                TermsAccepted = Convert.ToBoolean(r["TermsAccepted"]);
                Online = Convert.ToBoolean(r["Online"]);
                CanDeposit = Convert.ToBoolean(r["CanDeposit"]);
                CanDepositCC = Convert.ToBoolean(r["CanDepositCC"]);
                CanCollect = Convert.ToBoolean(r["CanCollect"]);
                ThirdPartyDebitCard = Convert.ToBoolean(r["ThirdPartyDebitCard"]);
                ThirdPartyCreditCard = Convert.ToBoolean(r["ThirdPartyCreditCard"]);
            }
        }

        public void Create()
        {
            new MsSQLServer(DataAccess.DSN).ExecuteSQL(string.Format(
                "INSERT INTO dbo.ClientOptions (IdClient, {0}) VALUES ({1}, {2})", Columns, IdClient, Values()));
        }

        /// <summary>Saves the options, noting who changed them.</summary>
        public void Update(string userName, DataServer ds)
        {
            // Columns and Values() are split on the same separator and joined by index, so each
            // pair must line up; the first pair gives "Active = " followed by Active's value.
            string[] columns = Columns.Split(new[] { ", " }, StringSplitOptions.None);
            string[] values = Values().Split(new[] { ", " }, StringSplitOptions.None);
            ds.ExecuteSQL(string.Format("UPDATE dbo.ClientOptions SET {0}, UserUpdate = {1}, TSUpdate = GETDATE() WHERE IdClient = {2}",
                string.Join(", ", columns.Select((c, i) => c + " = " + values[i])), DataServer.Str(userName), IdClient));
        }

        /// <summary>Saves whether the client is online now.</summary>
        public void UpdateOnLine()
        {
            new MsSQLServer(DataAccess.DSN).ExecuteSQL(string.Format("UPDATE dbo.ClientOptions SET Online = {0} WHERE IdClient = {1}",
                DataServer.Bool(Online), IdClient));
        }

        /// <summary>
        /// Its order must match the array in Values(). A new option has to be added to both, or
        /// Create and Update write values into the wrong columns.
        /// </summary>
        private const string Columns = "Active, Closed, Bloqued, Disabled, TermsAccepted, Online, CanDeposit, CanDepositCC, CanCollect, ThirdPartyDebitCard, ThirdPartyCreditCard";

        private string Values()
        {
            return string.Join(", ", new[] { Active, Closed, Bloqued, Disabled, TermsAccepted, Online, CanDeposit, CanDepositCC, CanCollect,
                ThirdPartyDebitCard, ThirdPartyCreditCard }.Select(DataServer.Bool));
        }
    }
}
