using System;
using System.Net.Http;

namespace GST.Core.CasinoOnline
{
    /// <summary>The wallet requests of Vibra Gaming (a GET query string each) and their answers.</summary>
    public static class InterfazVibra
    {
        public static object ProcessDebit(HttpRequestMessage request, long idCallTime) { throw new NotImplementedException("issue 6: game providers' wallets"); }
        public static object ProcessCredit(HttpRequestMessage request, long idCallTime) { throw new NotImplementedException("issue 6: game providers' wallets"); }
        public static object ProcessBalance(HttpRequestMessage request, long idCallTime) { throw new NotImplementedException("issue 6: game providers' wallets"); }
        public static object ProcessVoid(HttpRequestMessage request, long idCallTime) { throw new NotImplementedException("issue 6: game providers' wallets"); }
    }
}
