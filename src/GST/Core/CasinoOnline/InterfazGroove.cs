using System;

namespace GST.Core.CasinoOnline
{
    /// <summary>The wallet requests of Groove (a GET query string each) and their answers.</summary>
    public class InterfazGroove
    {
        /// <summary>Reads the query string and answers the request's name.</summary>
        public string Parse(string query)
        {
            throw new NotImplementedException("issue 6: game providers' wallets");
        }

        public object Getaccount() { throw new NotImplementedException("issue 6: game providers' wallets"); }
        public object Getbalance() { throw new NotImplementedException("issue 6: game providers' wallets"); }
        public object Wager() { throw new NotImplementedException("issue 6: game providers' wallets"); }
        public object Result() { throw new NotImplementedException("issue 6: game providers' wallets"); }
        public object WagerAndResult() { throw new NotImplementedException("issue 6: game providers' wallets"); }
        public object Rollback() { throw new NotImplementedException("issue 6: game providers' wallets"); }
    }
}
