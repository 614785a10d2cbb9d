/*
 * Turns CT Gaming's JSON wallet payloads into typed request objects and defines the shapes of the
 * answers sent back. Each request class's Parse first fills the shared RequestData through Read,
 * then takes its own amount fields. The response classes build on Get_account_balance_Response, so
 * every answer carries a code, a message, the total balance and the currency.
 */
using System;
using Newtonsoft.Json.Linq;

namespace GST.Core.CasinoOnline
{
    /// <summary>
    /// The wallet requests of CT Gaming (payload_json) and the answers the casino gives them. The payload names the
    /// account ("A-&lt;IdClient&gt;", as the game was launched), game_id, gameplay_id, session_id, transaction_id, and
    /// amounts in cents: amount (with jp_amount and jp_level on a win), or bet_amount and win_amount.
    /// </summary>
    public class InterfazCT
    {
        /// <summary>Reads what identifies the request; the session number is the last "-" part of session_id.</summary>
        private static void Read(JObject payload, RequestData rd)
        {
            // The id is the second "-" part of account_id, so "A-123" gives 123. An account_id
            // without "-" throws IndexOutOfRangeException, and a missing one throws
            // NullReferenceException.
            rd.IdClient = Convert.ToInt64(payload.Value<string>("account_id").Split('-')[1]);
            rd.IdGame = payload.Value<string>("game_id");
            rd.Provider_gameplay_id = payload.Value<string>("gameplay_id") ?? string.Empty;
            // Missing ids become empty strings, so the Substring below and the stored movement
            // never see null.
            rd.Provider_session_id = payload.Value<string>("session_id") ?? string.Empty;
            rd.Provider_transaction_id = payload.Value<string>("transaction_id") ?? string.Empty;
            int session;
            // "abc-17" gives 17. With no "-", LastIndexOf returns -1 and the whole id is parsed.
            // Text that isn't a number leaves session at 0, because TryParse sets it to 0 on
            // failure.
            int.TryParse(rd.Provider_session_id.Substring(rd.Provider_session_id.LastIndexOf('-') + 1), out session);
            rd.IdSession = session;
        }

        /// <summary>What identifies a CT request in the movement it leaves.</summary>
        public class RequestData
        {
            public long IdClient { get; set; }
            public string IdGame { get; set; }
            public int IdSession { get; set; }
            public string Provider_gameplay_id { get; set; }
            public string Provider_session_id { get; set; }
            public string Provider_transaction_id { get; set; }
        }

        public class Get_account_balance
        {
            /// <summary>
            /// Kept as the raw string; unlike the other requests, the client id is not parsed out
            /// here.
            /// </summary>
            public string account_id;

            public void Parse(JObject payload)
            {
                account_id = payload.Value<string>("account_id");
            }
        }

        public class Get_account_balance_Response
        {
            public string response_code;
            public string response_message;
            public int totalbalance;
            public string currency;
        }

        public class Add_account_game_bet
        {
            public int amount;

            /// <summary>
            /// rd must already be an object. Read fills its properties but never replaces it, so
            /// the caller keeps the same object.
            /// </summary>
            public void Parse(JObject payload, ref RequestData rd)
            {
                Read(payload, rd);
                amount = payload.Value<int>("amount");
            }
        }

        public class Add_account_game_bet_Response : Get_account_balance_Response
        {
            public int cash_amount_spent_cents;
            public int bonus_amount_spent_cents;
        }

        public class Add_account_game_win
        {
            public int amount;
            public int jp_amount;
            public int jp_level;

            public void Parse(JObject payload, ref RequestData rd)
            {
                Read(payload, rd);
                amount = payload.Value<int>("amount");
                // The jackpot fields may be absent, in which case they read as 0.
                jp_amount = payload.Value<int?>("jp_amount") ?? 0;
                jp_level = payload.Value<int?>("jp_level") ?? 0;
            }
        }

        /// <summary>
        /// Answers with the same fields as a bet: the balance plus the cash and bonus cents spent.
        /// </summary>
        public class Add_account_game_win_Response : Add_account_game_bet_Response
        {
        }

        public class Add_account_game_bet_and_win
        {
            public int bet_amount;
            public int win_amount;

            public void Parse(JObject payload, ref RequestData rd)
            {
                Read(payload, rd);
                bet_amount = payload.Value<int>("bet_amount");
                win_amount = payload.Value<int>("win_amount");
            }
        }

        public class Add_account_game_bet_and_win_Response : Add_account_game_bet_Response
        {
        }

        public class Cancel
        {
            public int amount;

            public void Parse(JObject payload, ref RequestData rd)
            {
                Read(payload, rd);
                amount = payload.Value<int>("amount");
            }
        }

        public class Cancel_Response : Get_account_balance_Response
        {
        }
    }
}
