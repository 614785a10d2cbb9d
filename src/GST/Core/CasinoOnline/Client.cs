using System;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.CasinoOnline
{
    /// <summary>A client as the online casino sees it: its registration, deposits and withdrawals.</summary>
    public class Client : GST.Core.Security.Client
    {
        /// <summary>Inserts the client with an empty balance and takes the new IdClient.</summary>
        public void Create()
        {
            throw new NotImplementedException("issue 4: accounts");
        }

        /// <summary>Whether the client has ever deposited.</summary>
        public static bool HasCharges(long idClient)
        {
            throw new NotImplementedException("issue 4: accounts");
        }

        /// <summary>Throws, with a message for the client, when a deposit of amount passes a limit of its profiles.</summary>
        public static void SegmentationCanSale(long idClient, decimal amount, DataServer ds)
        {
            throw new NotImplementedException("issue 4: accounts");
        }

        /// <summary>Whether a withdrawal of amount is paid without approval, as the client's profiles say.</summary>
        public static bool SegmentationCanPays(long idClient, decimal amount, DataServer ds)
        {
            throw new NotImplementedException("issue 4: accounts");
        }
    }
}
