using System;
using GST.Core.AccessControl;

namespace GST.Core.CasinoOnline
{
    /// <summary>What a client may do and its account's state, a row of dbo.ClientOptions.</summary>
    public class ClientOptions
    {
        public long IdClient { get; private set; }
        public bool Active { get; set; }
        public bool Closed { get; set; }
        public bool Bloqued { get; set; }
        public bool Disabled { get; set; }
        public bool TermsAccepted { get; set; }
        public bool Online { get; set; }
        public bool CanDeposit { get; set; }
        public bool CanDepositCC { get; set; }
        public bool CanCollect { get; set; }
        public bool ThirdPartyDebitCard { get; set; }
        public bool ThirdPartyCreditCard { get; set; }

        public ClientOptions()
        {
        }

        public ClientOptions(long idClient)
        {
            throw new NotImplementedException("issue 4: accounts");
        }

        public void Load(long idClient, DataServer ds)
        {
            throw new NotImplementedException("issue 4: accounts");
        }

        public void Create()
        {
            throw new NotImplementedException("issue 4: accounts");
        }

        public void Update(string userName, DataServer ds)
        {
            throw new NotImplementedException("issue 4: accounts");
        }

        public void UpdateOnLine()
        {
            throw new NotImplementedException("issue 4: accounts");
        }
    }
}
