using System;
using System.Net.Http;
using System.Xml.Linq;

namespace GST.Core.CasinoOnline
{
    /// <summary>The sportsbook wallet requests of Altenar (XML) and their answers.</summary>
    public static class InterfazAltenar
    {
        public static XElement EjecutarAltenar(HttpRequestMessage request, long idCallTime)
        {
            throw new NotImplementedException("issue 7: Evolution and Altenar");
        }
    }
}
