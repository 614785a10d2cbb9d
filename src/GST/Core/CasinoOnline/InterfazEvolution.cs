using System;
using System.Net.Http;
using System.Web;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;
using Newtonsoft.Json.Linq;

namespace GST.Core.CasinoOnline
{
    /// <summary>
    /// Evolution's One Wallet: the JSON requests Evolution sends for a player at its live tables, and their answers
    /// ({status, balance, bonus, uuid}; check and sid answer {status, sid, uuid}). The player is userId
    /// "&lt;prefix&gt;-&lt;IdClient&gt;" as EvolutionRedirect builds it, and authToken (query string or body) must be
    /// the EvolutionAuthToken setting. A debit is a bet (1000) of the bet refId, refused over the balance and made
    /// once per transaction id; the credit (1050, the win, 0 when lost) or the cancel (1050, the stake back) of that
    /// refId settles it. The movements have CasinoID "EV-&lt;table&gt;".
    /// </summary>
    public static class InterfazEvolution
    {
        public static object ProcessCheck(HttpRequestMessage request, long idCallTime)
        {
            Call c = new Call(request, "check", idCallTime);
            // Check echoes the sid it was sent; the status is OK unless the request was refused.
            return c.Log(new JObject { { "status", c.Status ?? "OK" }, { "sid", (string)c.Body["sid"] }, { "uuid", (string)c.Body["uuid"] } });
        }

        /// <summary>A new session id for the player (also answers Evolution's push messages).</summary>
        public static object ProcessSid(HttpRequestMessage request, long idCallTime)
        {
            Call c = new Call(request, "sid", idCallTime);
            // A refused request answers its status with no sid.
            return c.Log(new JObject { { "status", c.Status ?? "OK" }, { "sid", c.Status == null ? Guid.NewGuid().ToString("N") : null }, { "uuid", (string)c.Body["uuid"] } });
        }

        public static object ProcessBalance(HttpRequestMessage request, long idCallTime)
        {
            // Balance changes nothing; its work only answers OK inside the transaction.
            return new Call(request, "balance", idCallTime).Run(ds => "OK");
        }

        public static object ProcessDebit(HttpRequestMessage request, long idCallTime)
        {
            Call c = new Call(request, "debit", idCallTime);
            return c.Run(ds =>
            {
                decimal amount = (decimal)c.Body["transaction"]["amount"];
                // A repeated transaction id is refused before funds are checked, so a retried
                // debit never moves the balance twice.
                if (c.Stake(ds, "ProviderTransaccionId", (string)c.Body["transaction"]["id"]) != null)
                    return "BET_ALREADY_EXIST";
                if (amount > Balance.Load((short)BalanceTypes.Total, c.IdClient, ds).Amount)
                    return "INSUFFICIENT_FUNDS";
                // refId is stored as ProviderGameplayId, the key a later credit or cancel looks
                // up.
                c.Record(ds, 1000, amount, (string)c.Body["transaction"]["refId"], (string)c.Body["transaction"]["id"]);
                return "OK";
            });
        }

        public static object ProcessCredit(HttpRequestMessage request, long idCallTime)
        {
            return Settle(new Call(request, "credit", idCallTime), false);
        }

        public static object ProcessCancel(HttpRequestMessage request, long idCallTime)
        {
            return Settle(new Call(request, "cancel", idCallTime), true);
        }

        /// <summary>A promotion's payout (free rounds, jackpots...), paid once per promotion transaction id.</summary>
        public static object ProcessPromo(HttpRequestMessage request, long idCallTime)
        {
            Call c = new Call(request, "promo_payout", idCallTime);
            return c.Run(ds =>
            {
                string id = (string)c.Body["promoTransaction"]["id"];
                if (c.Settled(ds, id))
                    return "BET_ALREADY_SETTLED";
                // The promotion id serves as both refId and transaction id, so Settled refuses a
                // second payout of the same promotion.
                c.Record(ds, 1050, (decimal)c.Body["promoTransaction"]["amount"], id, id);
                return "OK";
            });
        }

        /// <summary>Pays the credit, or gives the stake back on a cancel, of the debit with the same refId.</summary>
        private static object Settle(Call c, bool cancel)
        {
            return c.Run(ds =>
            {
                string refId = (string)c.Body["transaction"]["refId"];
                // The debit is found by its refId among the player's EV- bets.
                decimal? stake = c.Stake(ds, "ProviderGameplayId", refId);
                if (stake == null)
                    return "BET_DOES_NOT_EXIST";
                // Any 1050 on the refId settles it, so a credit after a cancel, or the reverse, is
                // refused.
                if (c.Settled(ds, refId))
                    return "BET_ALREADY_SETTLED";
                // A cancel returns the recorded stake and ignores the amount sent.
                c.Record(ds, 1050, cancel ? stake.Value : (decimal)c.Body["transaction"]["amount"], refId, (string)c.Body["transaction"]["id"]);
                return "OK";
            });
        }

        /// <summary>One request: its body, the player and the status when the request itself is refused.</summary>
        private class Call
        {
            public readonly JObject Body;
            public readonly long IdClient;
            public readonly string Status;
            private readonly string name;
            private readonly long idCallTime;

            public Call(HttpRequestMessage request, string name, long idCallTime)
            {
                this.name = name;
                this.idCallTime = idCallTime;
                string text = request.Content.ReadAsStringAsync().Result;
                Logger.AddLogEvolution(string.Format("{0} {1} Request {2} {3}", idCallTime, name, request.RequestUri.Query, text));
                try
                {
                    Body = JObject.Parse(text);
                }
                catch (Newtonsoft.Json.JsonReaderException ex)
                {
                    Logger.AddLogEvolution(string.Format("{0} {1} Error {2}", idCallTime, name, ex));
                    // An empty body keeps the later Body lookups working; uuid then answers null.
                    Body = new JObject();
                    Status = "INVALID_PARAMETER";
                    return;
                }
                // The query string's authToken is used when present, otherwise the body's.
                string token = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("authToken") ?? (string)Body["authToken"];
                // "EV-123" gives 123 from the second part; a userId with more dashes fails the
                // parse.
                string[] user = ((string)Body["userId"] ?? string.Empty).Split('-');
                if (token != Configure.EvolutionAuthToken)
                    Status = "INVALID_TOKEN_ID";
                else if (user.Length < 2 || !long.TryParse(user[1], out IdClient)
                    || Convert.ToInt32(new MsSQLServer(DataAccess.DSN).GetScalarSQL("SELECT COUNT(*) FROM dbo.Clients WHERE IdClient = " + IdClient)) == 0)
                    Status = "INVALID_PARAMETER";
            }

            /// <summary>Runs the work in one transaction and answers its status with the player's balance.</summary>
            public object Run(Func<DataServer, string> work)
            {
                // A refused request answers balance 0 without touching the database.
                if (Status != null)
                    return Answer(Status, 0.00m);
                DataServer ds = new MsSQLServer(DataAccess.DSN);
                string status;
                ds.BeginTransaction();
                try
                {
                    status = work(ds);
                    ds.EndTransaction();
                }
                catch (Exception ex)
                {
                    ds.AbortTransaccion();
                    Logger.AddLogEvolution(string.Format("{0} {1} Error {2}", idCallTime, name, ex));
                    status = "UNKNOWN_ERROR";
                }
                // The balance is read after commit or rollback, so it reflects what was kept.
                return Answer(status, Balance.Load((short)BalanceTypes.Total, IdClient, ds).Amount);
            }

            private object Answer(string status, decimal balance)
            {
                return Log(new JObject { { "status", status }, { "balance", balance }, { "bonus", 0.00m }, { "uuid", (string)Body["uuid"] } });
            }

            public JObject Log(JObject answer)
            {
                Logger.AddLogEvolution(string.Format("{0} {1} Response {2}", idCallTime, name, answer.ToString(Newtonsoft.Json.Formatting.None)));
                return answer;
            }

            /// <summary>The amount of the player's debit whose column holds value, or null when there is none.</summary>
            public decimal? Stake(DataServer ds, string column, string value)
            {
                object amount = ds.GetScalarSQL(string.Format(
                    "SELECT Amount FROM dbo.MvtGame WHERE IdClient = {0} AND IdOperation = 1000 AND CasinoID LIKE 'EV-%' AND {1} = {2}",
                    IdClient, column, DataServer.Str(value)));
                return amount == null ? (decimal?)null : Convert.ToDecimal(amount);
            }

            /// <summary>Whether the bet (or promotion) already has its credit or cancel.</summary>
            public bool Settled(DataServer ds, string refId)
            {
                return Convert.ToInt32(ds.GetScalarSQL(string.Format(
                    "SELECT COUNT(*) FROM dbo.MvtGame WHERE IdClient = {0} AND IdOperation = 1050 AND CasinoID LIKE 'EV-%' AND ProviderGameplayId = {1}",
                    IdClient, DataServer.Str(refId)))) > 0;
            }

            /// <summary>Records the movement and moves the balance: down by a bet (1000), up by a credit (1050).</summary>
            public void Record(DataServer ds, short idOperation, decimal amount, string refId, string transactionId)
            {
                GameWallet.Apply(ds, IdClient, idOperation == 1000 ? -amount : amount, idOperation, amount,
                    "EV-" + ((string)Body.SelectToken("game.details.table.id") ?? (string)Body.SelectToken("game.type")), 0, (string)Body["sid"], refId, transactionId);
            }
        }
    }
}
