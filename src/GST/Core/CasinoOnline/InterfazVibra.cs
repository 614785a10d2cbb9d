using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Net.Http;
using System.Web;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;
using Newtonsoft.Json;

namespace GST.Core.CasinoOnline
{
    /// <summary>
    /// The wallet requests of Vibra Gaming (a GET query string each) and their answers. The query names userId
    /// ("GST-&lt;IdClient&gt;", as the game was launched), token ("GST-&lt;n&gt;-&lt;session&gt;"), and for money:
    /// gameId, roundId, transactionId, amount (in units). Each debit and credit is done once for its transactionId;
    /// a void names the transactionId of the debit it undoes.
    /// </summary>
    public static class InterfazVibra
    {
        /// <summary>Vibra's answer: status "OK" with the balance, or "ERROR" with an error code and message.</summary>
        [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
        public class Answer
        {
            public string status = "OK";
            public string errorCode;
            public string errorMessage;
            public string userId;
            public string transactionId;
            public decimal? balance;
            public string currency = "USD";
        }

        /// <summary>A bet: refused (INSUFFICIENT_FUNDS) when it exceeds the balance.</summary>
        public static object ProcessDebit(HttpRequestMessage request, long idCallTime)
        {
            // The client comes from userId on every call, since the class holds no state.
            return Money(request, 1000, (q, ds, done) =>
            {
                decimal amount = Amount(q);
                // Only a new debit is checked, so a repeated debit answers the balance even when
                // it no longer covers the amount.
                if (done.Count == 0 && amount > Balance.Load((short)BalanceTypes.Total, IdClient(q), ds).Amount)
                    return Error(q, "INSUFFICIENT_FUNDS", "Saldo insuficiente");
                return done.Count > 0 ? Balanced(q, ds) : Record(q, ds, -amount, 1000, amount);
            });
        }

        /// <summary>A win.</summary>
        public static object ProcessCredit(HttpRequestMessage request, long idCallTime)
        {
            return Money(request, 1050, (q, ds, done) =>
            {
                decimal amount = Amount(q);
                // A credit has no balance check, and a repeated transactionId answers the current
                // balance.
                return done.Count > 0 ? Balanced(q, ds) : Record(q, ds, amount, 1050, amount);
            });
        }

        public static object ProcessBalance(HttpRequestMessage request, long idCallTime)
        {
            NameValueCollection q = HttpUtility.ParseQueryString(request.RequestUri.Query);
            return Balanced(q, new MsSQLServer(DataAccess.DSN));
        }

        /// <summary>
        /// Undoes the debit of transactionId: gives its amount back, recorded as a bet of minus that amount with the
        /// same transactionId. An unknown debit answers TRANSACTION_NOT_FOUND.
        /// </summary>
        public static object ProcessVoid(HttpRequestMessage request, long idCallTime)
        {
            return Money(request, 1000, (q, ds, done) =>
            {
                if (done.Count == 0)
                    return Error(q, "TRANSACTION_NOT_FOUND", "Transacción inexistente");
                // The debit and its void share transactionId and operation 1000. One row means
                // still undone, and two mean already voided, which answers the balance only. The
                // void row's amount is minus the debit's.
                return done.Count > 1 ? Balanced(q, ds) : Record(q, ds, done[0].Amount, 1000, -done[0].Amount);
            });
        }

        private static long IdClient(NameValueCollection q)
        {
            // "GST-123" gives 123. A userId with no '-' throws.
            return Convert.ToInt64(q.Get("userId").Split('-')[1]);
        }

        private static decimal Amount(NameValueCollection q)
        {
            // A missing amount counts as 0. A dot is the decimal separator, so "2.50" is 2.50.
            return Convert.ToDecimal(q.Get("amount") ?? "0", CultureInfo.InvariantCulture);
        }

        /// <summary>Runs a money request in one transaction with the movements of its transactionId and operation.</summary>
        private static object Money(HttpRequestMessage request, short idOperation,
            Func<NameValueCollection, DataServer, List<(int NoMvtGame, decimal Amount)>, Answer> process)
        {
            NameValueCollection q = HttpUtility.ParseQueryString(request.RequestUri.Query);
            DataServer ds = new MsSQLServer(DataAccess.DSN);
            ds.BeginTransaction();
            try
            {
                Answer answer = process(q, ds, GameWallet.Find(ds, IdClient(q), "VB-", q.Get("transactionId"), idOperation));
                ds.EndTransaction();
                return answer;
            }
            catch (Exception e)
            {
                ds.AbortTransaccion();
                // The exception's message goes back as errorMessage, and anything recorded in this
                // call is undone.
                return Error(q, "INTERNAL_ERROR", e.Message);
            }
        }

        private static Answer Record(NameValueCollection q, DataServer ds, decimal change, short idOperation, decimal amount)
        {
            string token = q.Get("token") ?? string.Empty;
            int session;
            // "GST-1-77" gives session 77. A token with no '-' is parsed whole, and one that is
            // not a number leaves 0.
            int.TryParse(token.Substring(token.LastIndexOf('-') + 1), out session);
            var done = GameWallet.Apply(ds, IdClient(q), change, idOperation, amount, "VB-" + q.Get("gameId"), session,
                token, q.Get("roundId"), q.Get("transactionId"));
            return new Answer { userId = q.Get("userId"), transactionId = q.Get("transactionId"), balance = done.Balance };
        }

        private static Answer Balanced(NameValueCollection q, DataServer ds)
        {
            return new Answer { userId = q.Get("userId"), transactionId = q.Get("transactionId"), balance = Balance.Load((short)BalanceTypes.Total, IdClient(q), ds).Amount };
        }

        private static Answer Error(NameValueCollection q, string code, string message)
        {
            return new Answer { status = "ERROR", errorCode = code, errorMessage = message, userId = q.Get("userId"), transactionId = q.Get("transactionId") };
        }
    }
}
