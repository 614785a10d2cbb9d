using System;
using System.Net.Http;

namespace GST.Core.CasinoOnline
{
    /// <summary>The One Wallet requests of Evolution (JSON) and their answers.</summary>
    public static class InterfazEvolution
    {
        public static object ProcessCheck(HttpRequestMessage request, long idCallTime) { throw new NotImplementedException("issue 7: Evolution and Altenar"); }
        public static object ProcessBalance(HttpRequestMessage request, long idCallTime) { throw new NotImplementedException("issue 7: Evolution and Altenar"); }
        public static object ProcessDebit(HttpRequestMessage request, long idCallTime) { throw new NotImplementedException("issue 7: Evolution and Altenar"); }
        public static object ProcessCredit(HttpRequestMessage request, long idCallTime) { throw new NotImplementedException("issue 7: Evolution and Altenar"); }
        public static object ProcessCancel(HttpRequestMessage request, long idCallTime) { throw new NotImplementedException("issue 7: Evolution and Altenar"); }
        public static object ProcessPromo(HttpRequestMessage request, long idCallTime) { throw new NotImplementedException("issue 7: Evolution and Altenar"); }
        public static object ProcessSid(HttpRequestMessage request, long idCallTime) { throw new NotImplementedException("issue 7: Evolution and Altenar"); }
    }
}
