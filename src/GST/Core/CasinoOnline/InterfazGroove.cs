using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Web;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;
using GST.Core.Security.Exceptions;
using Newtonsoft.Json;

namespace GST.Core.CasinoOnline
{
    /// <summary>
    /// The wallet requests of Groove (a GET query string each) and their answers. The query names the request,
    /// accountid ("GST&lt;IdClient&gt;T&lt;game&gt;", as the game was launched), gamesessionid ("GR&lt;number&gt;"),
    /// apiversion, and for money: gameid, roundid, transactionid, betamount, result, rollbackamount (in units).
    /// Each money request is done once for its transactionid; a repetition answers the balance as a duplicate.
    /// </summary>
    public class InterfazGroove
    {
        /// <summary>Groove's answer: code 200 and status "Success", or an error code and its status.</summary>
        [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
        public class Answer
        {
            public int code = 200;
            public string status = "Success";
            public string accountid;
            public string city;
            public string country;
            public string currency;
            public string gamesessionid;
            public string accounttransactionid;
            public decimal? balance;
            public decimal? realmoneybet;
            public decimal? bonusmoneybet;
            public decimal? realMoneyWin;
            public decimal? bonusWin;
            public decimal? real_balance;
            public decimal? bonus_balance;
            public int? game_mode;
            public string order;
            public string apiversion;
        }

        private NameValueCollection query;
        private long IdClient;
        private int IdSession;

        /// <summary>Reads the query string and answers the request's name.</summary>
        public string Parse(string query)
        {
            // Every other method reads this query, so Parse must run first on each instance. On a
            // fresh instance, IdClient and IdSession stay 0 when the query lacks them.
            this.query = HttpUtility.ParseQueryString(query);
            string account = this.query.Get("accountid") ?? string.Empty;
            if (account.StartsWith("GST"))
                IdClient = Convert.ToInt64(account.Substring(3, account.IndexOf('T', 3) - 3));
            string session = this.query.Get("gamesessionid") ?? string.Empty;
            // A gamesessionid that is not "GR" plus a number leaves IdSession 0, while "GR42"
            // gives 42.
            int.TryParse(session.StartsWith("GR") ? session.Substring(2) : session, out IdSession);
            return this.query.Get("request");
        }

        public object Getaccount()
        {
            DataServer ds = new MsSQLServer(DataAccess.DSN);
            Answer answer = Balanced(null, Balance.Load((short)BalanceTypes.Total, IdClient, ds).Amount);
            // Nulls are left out of the JSON, so the account answer carries real_balance but no
            // balance field.
            answer.balance = null;
            answer.accountid = query.Get("accountid");
            try
            {
                answer.city = Client.LoadClientByID(IdClient, ds).Address.Town.Name;
            }
            catch (ClientNotExistException)
            {
                // An account that is no client answers with no city.
            }
            answer.country = "AR";
            answer.currency = "EUR";
            answer.gamesessionid = query.Get("gamesessionid");
            return answer;
        }

        public object Getbalance()
        {
            return Balanced(null, Balance.Load((short)BalanceTypes.Total, IdClient, new MsSQLServer(DataAccess.DSN)).Amount);
        }

        /// <summary>A bet: refused (1006, out of money) when it exceeds the balance.</summary>
        public object Wager()
        {
            decimal bet = Amount("betamount");
            return Money(1000, (ds, done) =>
            {
                // This is checked before the balance, so a repeated wager answers as a duplicate
                // even when the balance no longer covers it.
                if (done.Count > 0)
                    return Duplicate(done[0].NoMvtGame, ds);
                // The balance is read on the same connection and transaction that records the bet.
                if (bet > Balance.Load((short)BalanceTypes.Total, IdClient, ds).Amount)
                    return new Answer { code = 1006, status = "Out of money", apiversion = query.Get("apiversion") };
                Answer answer = Record(ds, -bet, 1000, bet);
                answer.realmoneybet = bet;
                answer.bonusmoneybet = 0;
                return answer;
            });
        }

        /// <summary>A win.</summary>
        public object Result()
        {
            decimal win = Amount("result");
            return Money(1050, (ds, done) =>
            {
                if (done.Count > 0)
                    return Duplicate(done[0].NoMvtGame, ds);
                Answer answer = Record(ds, win, 1050, win);
                answer.realMoneyWin = win;
                answer.bonusWin = 0;
                return answer;
            });
        }

        /// <summary>A bet and its win in one request: refused (1006) when the bet exceeds the balance.</summary>
        public object WagerAndResult()
        {
            decimal bet = Amount("betamount");
            decimal win = Amount("result");
            return Money(1000, (ds, done) =>
            {
                if (done.Count > 0)
                    return Duplicate(done[0].NoMvtGame, ds);
                if (bet > Balance.Load((short)BalanceTypes.Total, IdClient, ds).Amount)
                    return new Answer { code = 1006, status = "Out of money", apiversion = query.Get("apiversion") };
                // Only transactionid with operation 1000 is looked up, so the win row does not
                // count on its own. The answer takes the win's accounttransactionid and the
                // balance after both rows.
                Record(ds, -bet, 1000, bet);
                Answer answer = Record(ds, win, 1050, win);
                answer.realmoneybet = bet;
                answer.bonusmoneybet = 0;
                answer.realMoneyWin = win;
                answer.bonusWin = 0;
                return answer;
            });
        }

        /// <summary>
        /// Undoes the wager of transactionid: gives its amount back, recorded as a bet of minus that amount with the
        /// same transactionid. An unknown wager answers 102 (wager not found).
        /// </summary>
        public object Rollback()
        {
            return Money(1000, (ds, done) =>
            {
                // The wager and its rollback share transactionid and operation 1000. One row means
                // not yet undone, and two mean already undone, which answers as a duplicate.
                if (done.Count == 0)
                    return new Answer { code = 102, status = "Wager not found", apiversion = query.Get("apiversion") };
                if (done.Count > 1)
                    return Duplicate(done[1].NoMvtGame, ds);
                // The change is the wager's recorded amount, so the balance rises by the bet. The
                // row's amount is negative: a bet of 5 gives a row of -5.
                return Record(ds, done[0].Amount, 1000, -done[0].Amount);
            });
        }

        private decimal Amount(string name)
        {
            // A missing amount counts as 0. A dot is the decimal separator whatever the server
            // culture, so "2.50" is 2.50.
            return Convert.ToDecimal(query.Get(name) ?? "0", CultureInfo.InvariantCulture);
        }

        /// <summary>Runs a money request in one transaction with the movements of its transactionid and operation.</summary>
        private object Money(short idOperation, Func<DataServer, List<(int NoMvtGame, decimal Amount)>, Answer> request)
        {
            DataServer ds = new MsSQLServer(DataAccess.DSN);
            ds.BeginTransaction();
            try
            {
                // Found before the request runs, so the request sees earlier movements of its
                // transactionid inside this transaction.
                Answer answer = request(ds, GameWallet.Find(ds, IdClient, "GR-", query.Get("transactionid"), idOperation));
                ds.EndTransaction();
                return answer;
            }
            catch (Exception e)
            {
                // Every row the request wrote is undone together, e.g. the bet of WagerAndResult
                // when its win fails, and Groove gets code 1.
                ds.AbortTransaccion();
                Logger.AddLogGroove(e.ToString());
                return new Answer { code = 1, status = "Technical error", apiversion = query.Get("apiversion") };
            }
        }

        private Answer Record(DataServer ds, decimal change, short idOperation, decimal amount)
        {
            // The prefix "GR-" goes before gameid, the same prefix Find is given.
            var done = GameWallet.Apply(ds, IdClient, change, idOperation, amount, "GR-" + query.Get("gameid"), IdSession,
                query.Get("gamesessionid"), query.Get("roundid"), query.Get("transactionid"));
            return Balanced(done.NoMvtGame, done.Balance);
        }

        private Answer Duplicate(int noMvtGame, DataServer ds)
        {
            // This is the current balance, not the one the first request answered.
            Answer answer = Balanced(noMvtGame, Balance.Load((short)BalanceTypes.Total, IdClient, ds).Amount);
            answer.status = "Success - duplicate request";
            return answer;
        }

        private Answer Balanced(int? noMvtGame, decimal amount)
        {
            // Bonus is always 0, so real_balance equals balance.
            return new Answer
            {
                accounttransactionid = noMvtGame?.ToString(),
                balance = amount,
                real_balance = amount,
                bonus_balance = 0,
                game_mode = 1,
                order = "cash_money, bonus_money",
                apiversion = query.Get("apiversion")
            };
        }
    }
}
