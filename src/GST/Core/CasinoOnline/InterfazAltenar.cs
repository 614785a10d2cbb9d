using System;
using System.Data.SqlClient;
using System.Globalization;
using System.Net.Http;
using System.Xml.Linq;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.CasinoOnline
{
    /// <summary>
    /// Altenar's sportsbook wallet: XML requests whose root names the call (GetBalance, PlaceBet, AwardWinnings,
    /// LossSignal, CashoutBet, RefundBet) with UserId (the IdClient, or "&lt;prefix&gt;-&lt;IdClient&gt;"),
    /// TransactionId, BetId, Amount, BetName (PlaceBet) and IsPartial (CashoutBet), answered by &lt;CallResponse&gt;
    /// with ErrorCode (see Errors), ErrorMessage, Balance and TransactionId. Each call is a movement of the bet
    /// (ProviderGameplayId = BetId, CasinoID "ALTENAR"): the stake a bet (1000), the others credits (1050: winnings,
    /// cash-out, the stake back on a refund, 0 on a loss), with its state "Call - Status" in dbo.MvtGameSport. A bet
    /// is settled by anything but a partial cash-out; a transaction id already recorded is answered again unchanged.
    /// </summary>
    public static class InterfazAltenar
    {
        /// <summary>
        /// The index is the ErrorCode answered: 0 OK, 1 UserNotFound, 2 InsufficientFunds, 3
        /// BetNotFound, 4 BetAlreadySettled, 5 UnknownMethod, 6 Error.
        /// </summary>
        private static readonly string[] Errors = { "OK", "UserNotFound", "InsufficientFunds", "BetNotFound", "BetAlreadySettled", "UnknownMethod", "Error" };

        public static XElement EjecutarAltenar(HttpRequestMessage request, long idCallTime)
        {
            string text = request.Content.ReadAsStringAsync().Result;
            Logger.AddLogAltenar(string.Format("{0} Request {1}", idCallTime, text));
            // If the XML does not parse, the answer stays CallResponse with no TransactionId.
            string name = "Call", transactionId = null;
            long idClient = 0;

            DataServer ds = new MsSQLServer(DataAccess.DSN);
            int error;
            ds.BeginTransaction();
            try
            {
                XElement call = XElement.Parse(text);
                name = call.Name.LocalName;
                string user = (string)call.Element("UserId") ?? string.Empty;
                transactionId = (string)call.Element("TransactionId");
                // "AL-123" and "123" both give 123; text that is not a number leaves idClient 0,
                // normally answered as UserNotFound.
                long.TryParse(user.Substring(user.LastIndexOf('-') + 1), out idClient);
                // An unknown client is 1; GetBalance and a repeated transaction answer OK without
                // moving anything.
                error = Convert.ToInt32(ds.GetScalarSQL("SELECT COUNT(*) FROM dbo.Clients WHERE IdClient = " + idClient)) == 0 ? 1
                    : name == "GetBalance" || Recorded(ds, idClient, transactionId) ? 0
                    : Move(ds, call, name, idClient, transactionId);
                ds.EndTransaction();
            }
            catch (Exception ex)
            {
                ds.AbortTransaccion();
                Logger.AddLogAltenar(string.Format("{0} Error {1}", idCallTime, ex));
                error = 6;
            }

            // Read after the transaction ends, on a connection of its own; an unknown client or
            // one never parsed answers 0.
            decimal balance = error == 1 || idClient == 0 ? 0 : Balance.Load((short)BalanceTypes.Total, idClient, ds).Amount;
            XElement answer = new XElement(name + "Response",
                new XElement("ErrorCode", error),
                new XElement("ErrorMessage", Errors[error]),
                new XElement("Balance", balance.ToString("0.00", CultureInfo.InvariantCulture)),
                transactionId == null ? null : new XElement("TransactionId", transactionId));
            Logger.AddLogAltenar(string.Format("{0} Response {1}", idCallTime, answer.ToString(SaveOptions.DisableFormatting)));
            return answer;
        }

        /// <summary>Whether the client's transaction is already recorded.</summary>
        private static bool Recorded(DataServer ds, long idClient, string transactionId)
        {
            // Only movements with a dbo.MvtGameSport row count, that is those recorded by this
            // interface.
            return Convert.ToInt32(ds.GetScalarSQL(string.Format(
                "SELECT COUNT(*) FROM dbo.MvtGame m JOIN dbo.MvtGameSport s ON s.NoMvtGame = m.NoMvtGame WHERE m.IdClient = {0} AND m.ProviderTransaccionId = {1}",
                idClient, DataServer.Str(transactionId)))) > 0;
        }

        /// <summary>Checks the call against the bet, records its movement and moves the balance; answers the error code.</summary>
        private static int Move(DataServer ds, XElement call, string name, long idClient, string transactionId)
        {
            string betId = (string)call.Element("BetId");
            // A missing Amount is 0; a loss records 0 whatever it carries.
            decimal amount = (decimal?)call.Element("Amount") ?? 0;
            string state;
            switch (name)
            {
                case "PlaceBet": state = "Open"; break;
                case "AwardWinnings": state = "Won"; break;
                case "LossSignal": state = "Lost"; amount = 0; break;
                case "CashoutBet": state = (bool?)call.Element("IsPartial") == true ? "Partialcashout" : "Cashout"; break;
                case "RefundBet": state = "Refund"; break;
                default: return 5;
            }

            decimal stake = 0;
            bool placed = false, settled = false;
            using (SqlDataReader r = ds.GetReaderSQL(string.Format(
                "SELECT m.IdOperation, m.Amount, s.State FROM dbo.MvtGame m JOIN dbo.MvtGameSport s ON s.NoMvtGame = m.NoMvtGame WHERE m.IdClient = {0} AND m.ProviderGameplayId = {1}",
                idClient, DataServer.Str(betId))))
            {
                while (r.Read())
                {
                    // A bet is placed once any of its movements is "PlaceBet - Open", and settled
                    // once any is neither that nor a partial cash-out.
                    string was = r["State"].ToString();
                    placed |= was == "PlaceBet - Open";
                    settled |= was != "PlaceBet - Open" && was != "CashoutBet - Partialcashout";
                    // The stake is the sum of the bet's 1000 movements; it is what a refund pays
                    // back.
                    if (Convert.ToInt16(r["IdOperation"]) == 1000)
                        stake += Convert.ToDecimal(r["Amount"]);
                }
            }

            // A PlaceBet is checked only against the balance, not against earlier movements of the
            // same BetId.
            if (name == "PlaceBet")
            {
                if (amount > Balance.Load((short)BalanceTypes.Total, idClient, ds).Amount)
                    return 2;
            }
            else if (!placed)
                return 3;
            else if (settled)
                return 4;
            // A refund ignores Amount: a bet staked at 10 pays back 10.
            if (name == "RefundBet")
                amount = stake;

            // The stake goes down as 1000; every other call goes up as 1050 by its amount.
            int noMvtGame = GameWallet.Apply(ds, idClient, name == "PlaceBet" ? -amount : amount, (short)(name == "PlaceBet" ? 1000 : 1050), amount,
                "ALTENAR", 0, null, betId, transactionId).NoMvtGame;
            // The state row is what Recorded and the bet checks above read; it joins on the
            // movement just made.
            ds.ExecuteSQL(string.Format("INSERT INTO dbo.MvtGameSport (NoMvtGame, State, BetName) VALUES ({0}, {1}, {2})",
                noMvtGame, DataServer.Str(name + " - " + state), DataServer.Str((string)call.Element("BetName"))));
            return 0;
        }
    }
}
