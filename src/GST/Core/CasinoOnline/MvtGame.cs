/*
 * Reads and writes rows of dbo.MvtGame, each optionally joined to a dbo.MvtGameAccount row that
 * shares its NoMvtGame. Create inserts the movement and then its account. Update rewrites the
 * movement's changeable columns and its account, and writes the client's total balance when a
 * withdrawal has just been set to CancelLandeTix. Read loads one movement with its account through
 * a LEFT JOIN and backs both Load overloads. The static Create builds a pending deposit from the
 * client's current balance and inserts it. Writes use the DataServer the caller passes, while
 * reads open their own connection on DataAccess.DSN.
 */
using System;
using System.Data.SqlClient;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.CasinoOnline
{
    /// <summary>A movement of a client's balance (bet, win, deposit, withdrawal...), a row of dbo.MvtGame.</summary>
    public class MvtGame
    {
        /// <summary>
        /// Set only from the database: by SCOPE_IDENTITY after an insert, or by the row that was
        /// read; it stays 0 on a movement never saved or not found.
        /// </summary>
        public int NoMvtGame { get; private set; }
        public long IdClient { get; set; }
        public short IdCasino { get; set; }
        public string CasinoID { get; set; }
        public short IdOperation { get; set; }
        public int IdSession { get; set; }
        public int? IdMachine { get; set; }
        public string ProviderGameplayId { get; set; }
        public string ProviderSessionId { get; set; }
        /// <summary>
        /// Starts empty rather than null, and Read also turns a NULL column into empty, so the
        /// value is a string whether the movement was built in code or loaded.
        /// </summary>
        public string ProviderTransaccionId { get; set; } = string.Empty;
        public decimal Balance { get; set; }
        public decimal Amount { get; set; }
        public DateTime TSMvt { get; private set; }
        public string Ip { get; set; }
        public string BonusCode { get; set; }
        public MvtGameAccount oMvtGameAccount { get; set; }

        /// <summary>Inserts the movement and its account, and takes the new NoMvtGame.</summary>
        public void Create(DataServer ds)
        {
            // Taken before the insert so that the object and the inserted row carry the same
            // timestamp.
            TSMvt = DateTime.Now;
            // The INSERT and SELECT SCOPE_IDENTITY run as one batch, so the identity read back is
            // the one this insert produced in the same scope.
            NoMvtGame = Convert.ToInt32(ds.GetScalarSQL(string.Format(
                "INSERT INTO dbo.MvtGame (IdClient, IdCasino, CasinoID, IdOperation, IdSession, IdMachine, ProviderGameplayId, ProviderSessionId, " +
                "ProviderTransaccionId, Balance, Amount, TSMvt, Ip, BonusCode) VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11}, {12}, {13}); " +
                "SELECT SCOPE_IDENTITY()",
                IdClient, IdCasino, DataServer.Str(CasinoID), IdOperation, IdSession, DataServer.Num(IdMachine), DataServer.Str(ProviderGameplayId),
                DataServer.Str(ProviderSessionId), DataServer.Str(ProviderTransaccionId), DataServer.Num(Balance), DataServer.Num(Amount),
                DataServer.Date(TSMvt), DataServer.Str(Ip), DataServer.Str(BonusCode))));
            if (oMvtGameAccount != null)
            {
                // The account row is keyed on the movement's identity, so it can only be inserted
                // after the movement, and it must copy NoMvtGame first.
                oMvtGameAccount.NoMvtGame = NoMvtGame;
                oMvtGameAccount.Create(ds);
            }
        }

        /// <summary>
        /// Saves the movement and its account. A withdrawal whose account has just turned CancelLandeTix gives its
        /// Amount back to the client's balance.
        /// </summary>
        public void Update(DataServer ds)
        {
            // Evaluated before anything is written: it compares the new in-memory account status
            // with the stored one, so it is true only on the save that turns a withdrawal to
            // CancelLandeTix. A later save with the same status finds it already stored and leaves
            // the balance alone.
            bool cancelled = IdOperation == (short)OperationCasino.RetiroDeFondos && oMvtGameAccount?.Status == MvtGameAccount.enStatus.CancelLandeTix
                && Convert.ToInt16(ds.GetScalarSQL("SELECT Status FROM dbo.MvtGameAccount WHERE NoMvtGame = " + NoMvtGame)) != (short)MvtGameAccount.enStatus.CancelLandeTix;
            // Only IdOperation, the provider session and transaction ids, Balance and Amount are
            // changed; client, casino, machine and timestamp keep their inserted values.
            ds.ExecuteSQL(string.Format(
                "UPDATE dbo.MvtGame SET IdOperation = {1}, ProviderSessionId = {2}, ProviderTransaccionId = {3}, Balance = {4}, Amount = {5} WHERE NoMvtGame = {0}",
                NoMvtGame, IdOperation, DataServer.Str(ProviderSessionId), DataServer.Str(ProviderTransaccionId), DataServer.Num(Balance), DataServer.Num(Amount)));
            if (oMvtGameAccount != null)
            {
                oMvtGameAccount.NoMvtGame = NoMvtGame;
                oMvtGameAccount.Update(ds);
            }
            if (cancelled)
            {
                // The total balance is loaded and written through ds, so it shares whatever
                // transaction the caller opened on that DataServer.
                CasinoOnline.Balance balance = CasinoOnline.Balance.Load((short)BalanceTypes.Total, IdClient, ds);
                balance.Amount = Amount;
                balance.TSMvt = DateTime.Now;
                balance.Update(ds);
            }
        }

        /// <summary>The movement, or an empty one (NoMvtGame 0) when there is none.</summary>
        public static MvtGame Load(int noMvtGame)
        {
            // A missing row gives a MvtGame with NoMvtGame 0 and default fields instead of null.
            return Read("m.NoMvtGame = " + noMvtGame) ?? new MvtGame();
        }

        /// <summary>
        /// The movement of the operation whose provider id is operationId, or null. The id comes as SQL Server
        /// shows a binary(16): "0x" and the hex of the id's 8 bytes, least significant first, padded with zeros.
        /// </summary>
        public static MvtGame Load(string operationId, short idOperation)
        {
            // The prefix is optional, and only the first 16 hex digits are read; fewer digits make
            // Substring throw. For example, "0x2A00000000000000" gives the bytes 2A 00 … 00, which
            // BitConverter on a little-endian machine reads as 42, so the search is for
            // ProviderSessionId '42'.
            string hex = operationId.StartsWith("0x") ? operationId.Substring(2) : operationId;
            byte[] bytes = new byte[8];
            for (int i = 0; i < 8; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            long id = BitConverter.ToInt64(bytes, 0);
            return Read(string.Format("m.ProviderSessionId = '{0}' AND m.IdOperation = {1}", id, idOperation));
        }

        /// <summary>
        /// Reads on a fresh connection, outside any transaction of the caller. It keeps only the
        /// first row, which is the lowest NoMvtGame when several rows match.
        /// </summary>
        private static MvtGame Read(string where)
        {
            using (SqlDataReader r = new MsSQLServer(DataAccess.DSN).GetReaderSQL(
                "SELECT m.*, a.NoMvtGame AS AccountNoMvtGame, a.Provider, a.Status, a.Obs, a.NoMvtTeller, a.DateTimeCancel, a.NroCard " +
                "FROM dbo.MvtGame m LEFT JOIN dbo.MvtGameAccount a ON a.NoMvtGame = m.NoMvtGame WHERE " + where + " ORDER BY m.NoMvtGame"))
            {
                if (!r.Read())
                    return null;
                MvtGame m = new MvtGame
                {
                    NoMvtGame = Convert.ToInt32(r["NoMvtGame"]),
                    IdClient = Convert.ToInt64(r["IdClient"]),
                    IdCasino = Convert.ToInt16(r["IdCasino"]),
                    CasinoID = r["CasinoID"] as string,
                    IdOperation = Convert.ToInt16(r["IdOperation"]),
                    IdSession = Convert.ToInt32(r["IdSession"]),
                    IdMachine = r["IdMachine"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["IdMachine"]),
                    ProviderGameplayId = r["ProviderGameplayId"] as string,
                    ProviderSessionId = r["ProviderSessionId"] as string,
                    ProviderTransaccionId = r["ProviderTransaccionId"] as string ?? string.Empty,
                    Balance = Convert.ToDecimal(r["Balance"]),
                    Amount = Convert.ToDecimal(r["Amount"]),
                    TSMvt = Convert.ToDateTime(r["TSMvt"]),
                    Ip = r["Ip"] as string,
                    BonusCode = r["BonusCode"] as string
                };
                // The account's NoMvtGame is aliased because both tables have that column. A NULL
                // alias means the LEFT JOIN found no account row, and the movement is left without
                // one.
                if (r["AccountNoMvtGame"] != DBNull.Value)
                    m.oMvtGameAccount = new MvtGameAccount
                    {
                        NoMvtGame = m.NoMvtGame,
                        Provider = r["Provider"] as string,
                        Status = (MvtGameAccount.enStatus)Convert.ToInt16(r["Status"]),
                        Obs = r["Obs"] as string,
                        NoMvtTeller = Convert.ToInt32(r["NoMvtTeller"]),
                        DateTimeCancel = r["DateTimeCancel"] as DateTime?,
                        NroCard = r["NroCard"] as string
                    };
                return m;
            }
        }

        /// <summary>
        /// A new pending deposit that a payment provider will settle: the movement with its account, saved on its own
        /// connection.
        /// </summary>
        public static MvtGame Create(short idGamingProperty, short idMeans, short idTypeMovement, int idMachine, long idClient,
            short idLanguage, DateTime dateStart, DateTime dateEnd, decimal amount, decimal amountBonus, decimal amountPromo,
            short idCurrency, short quantity, string ip, int idPosCash, int idPosOperator, string bonusCode)
        {
            // Balance records the client's total before this deposit; the deposit amount is not
            // added to it here.
            DataServer ds = new MsSQLServer(DataAccess.DSN);
            MvtGame m = new MvtGame
            {
                IdClient = idClient,
                IdCasino = Configure.IdCasino,
                CasinoID = string.Empty,
                IdOperation = 1010, // MercadoPago deposit
                IdMachine = idMachine == 0 ? (int?)null : idMachine,
                ProviderGameplayId = string.Empty,
                ProviderSessionId = string.Empty,
                Balance = CasinoOnline.Balance.Load((short)BalanceTypes.Total, idClient, ds).Amount,
                Amount = amount,
                Ip = ip,
                BonusCode = bonusCode,
                oMvtGameAccount = new MvtGameAccount { Provider = "Mercado Pago", Status = MvtGameAccount.enStatus.Pending }
            };
            // Inserts the movement and then its Pending account on this new connection, with no
            // transaction begun.
            m.Create(ds);
            return m;
        }
    }
}
