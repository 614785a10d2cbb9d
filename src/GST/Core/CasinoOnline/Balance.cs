using System;
using System.Data.SqlClient;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.CasinoOnline
{
    /// <summary>
    /// The balance of one account of a client, a row of dbo.Balances. After Load, Amount is the balance;
    /// the caller then sets Amount to a change, and Update applies it and leaves Amount holding the new balance.
    /// </summary>
    public class Balance
    {
        public long IdClient { get; private set; }
        public short AccountType { get; private set; }
        public decimal Amount { get; set; }
        public decimal? AmountBloqued { get; private set; }
        public DateTime TSMvt { get; set; }

        public static Balance Load(short accountType, long idClient)
        {
            return Load(accountType, idClient, new MsSQLServer(DataAccess.DSN));
        }

        public static Balance Load(short accountType, long idClient, DataServer ds)
        {
            Balance b = new Balance { IdClient = idClient, AccountType = accountType, TSMvt = DateTime.Now };
            using (SqlDataReader r = ds.GetReaderSQL(string.Format(
                "SELECT Amount, AmountBloqued FROM dbo.Balances WHERE IdClient = {0} AND IdAccountType = {1}", idClient, accountType)))
            {
                if (r.Read())
                {
                    b.Amount = Convert.ToDecimal(r["Amount"]);
                    b.AmountBloqued = r["AmountBloqued"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(r["AmountBloqued"]);
                    return b;
                }
            }
            ds.ExecuteSQL(string.Format("INSERT INTO dbo.Balances (IdClient, IdAccountType, Amount, TSMvt) VALUES ({0}, {1}, 0, GETDATE())",
                idClient, accountType));
            return b;
        }

        /// <summary>Adds Amount to the balance, locking the row until the transaction ends.</summary>
        public void Update(DataServer ds)
        {
            Apply(ds);
        }

        /// <summary>Adds Amount to the balance.</summary>
        public void UpdateNonBlock(DataServer ds)
        {
            Apply(ds);
        }

        /// <summary>Adds a game's Amount to the balance; a bet (a negative Amount) counts as played toward the client's bonus in play.</summary>
        public void UpdateGame(DataServer ds)
        {
            if (Amount < 0)
                ds.ExecuteSQL(string.Format("UPDATE dbo.MvtBonus SET AmountPlay = AmountPlay + {0} WHERE NoMvt = {1}",
                    DataServer.Num(-Amount), MvtBonus.LoadActive(IdClient, ds).NoMvt));
            Apply(ds);
        }

        private void Apply(DataServer ds)
        {
            Amount = Convert.ToDecimal(ds.GetScalarSQL(string.Format(
                "UPDATE dbo.Balances SET Amount = Amount + {0}, TSMvt = {1} WHERE IdClient = {2} AND IdAccountType = {3}; " +
                "SELECT Amount FROM dbo.Balances WHERE IdClient = {2} AND IdAccountType = {3}",
                DataServer.Num(Amount), DataServer.Date(TSMvt), IdClient, AccountType)));
        }
    }
}
