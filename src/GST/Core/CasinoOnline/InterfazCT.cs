using System;
using Newtonsoft.Json.Linq;

namespace GST.Core.CasinoOnline
{
    /// <summary>The wallet requests of CT Gaming (payload_json) and the answers the casino gives them.</summary>
    public class InterfazCT
    {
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
            public string account_id;

            public void Parse(JObject payload)
            {
                throw new NotImplementedException("issue 6: game providers' wallets");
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

            public void Parse(JObject payload, ref RequestData rd)
            {
                throw new NotImplementedException("issue 6: game providers' wallets");
            }
        }

        public class Add_account_game_bet_Response
        {
            public string response_code;
            public string response_message;
            public int totalbalance;
            public string currency;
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
                throw new NotImplementedException("issue 6: game providers' wallets");
            }
        }

        public class Add_account_game_win_Response
        {
            public string response_code;
            public string response_message;
            public int totalbalance;
            public string currency;
            public int cash_amount_spent_cents;
            public int bonus_amount_spent_cents;
        }

        public class Add_account_game_bet_and_win
        {
            public int bet_amount;
            public int win_amount;

            public void Parse(JObject payload, ref RequestData rd)
            {
                throw new NotImplementedException("issue 6: game providers' wallets");
            }
        }

        public class Add_account_game_bet_and_win_Response
        {
            public string response_code;
            public string response_message;
            public int totalbalance;
            public string currency;
            public int cash_amount_spent_cents;
            public int bonus_amount_spent_cents;
        }

        public class Cancel
        {
            public int amount;

            public void Parse(JObject payload, ref RequestData rd)
            {
                throw new NotImplementedException("issue 6: game providers' wallets");
            }
        }

        public class Cancel_Response
        {
            public string response_code;
            public string response_message;
            public int totalbalance;
            public string currency;
        }
    }
}
