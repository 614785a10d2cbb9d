using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using GST.Core.AccessControl;

namespace GST.Core.CasinoOnline
{
    /// <summary>The game movements a provider's wallet request leaves on a client's balance (Groove, Vibra, Evolution, Altenar).</summary>
    internal static class GameWallet
    {
        /// <summary>
        /// The client's movements (number and amount), oldest first, of this operation with the provider's transaction
        /// id, among those whose CasinoID starts with the provider's prefix ("GR-", "VB-").
        /// </summary>
        internal static List<(int NoMvtGame, decimal Amount)> Find(DataServer ds, long idClient, string prefix, string transactionId, short idOperation)
        {
            var found = new List<(int NoMvtGame, decimal Amount)>();
            // The % is appended to the prefix, so "GR-" matches every CasinoID that starts with
            // it.
            using (SqlDataReader r = ds.GetReaderSQL(string.Format(
                "SELECT NoMvtGame, Amount FROM dbo.MvtGame WHERE IdClient = {0} AND CasinoID LIKE {1} AND ProviderTransaccionId = {2} AND IdOperation = {3} ORDER BY NoMvtGame",
                idClient, DataServer.Str(prefix + "%"), DataServer.Str(transactionId), idOperation)))
            {
                while (r.Read())
                    found.Add((Convert.ToInt32(r["NoMvtGame"]), Convert.ToDecimal(r["Amount"])));
            }
            return found;
        }

        /// <summary>
        /// Adds change to the client's balance and records the movement (Amount amount, Balance the balance before);
        /// answers the movement's number and the new balance.
        /// </summary>
        internal static (int NoMvtGame, decimal Balance) Apply(DataServer ds, long idClient, decimal change, short idOperation, decimal amount, string casinoId,
            int idSession, string sessionId, string roundId, string transactionId)
        {
            // The movement records the balance as it was before the change.
            Balance balance = Balance.Load((short)BalanceTypes.Total, idClient, ds);
            MvtGame mvt = new MvtGame
            {
                Balance = balance.Amount,
                Amount = amount,
                IdClient = idClient,
                IdCasino = Configure.IdCasino,
                CasinoID = casinoId,
                IdOperation = idOperation,
                IdSession = idSession,
                ProviderSessionId = sessionId,
                ProviderGameplayId = roundId,
                ProviderTransaccionId = transactionId
            };
            // Amount carries the change for UpdateGame; change is negative for a bet.
            balance.Amount = change;
            balance.TSMvt = DateTime.Now;
            // Balance row first, then the movement, both on ds so a caller's transaction holds or
            // drops them together.
            balance.UpdateGame(ds);
            mvt.Create(ds);
            return (mvt.NoMvtGame, balance.Amount);
        }
    }
}
