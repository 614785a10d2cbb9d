using System;
using System.Collections.Generic;
using GST.Core.AccessControl;

namespace GST.Core.CasinoOnline
{
    /// <summary>Notes on a client's account: who did what, a row of dbo.ClientNotes each.</summary>
    public static class ClientNotes
    {
        public static void Insert(long idClient, string text, string userName)
        {
            throw new NotImplementedException("issue 4: accounts");
        }
    }

    /// <summary>The point of sale a client belongs to.</summary>
    public static class ClientPointSale
    {
        public static bool IsAsigned(long idClient)
        {
            throw new NotImplementedException("issue 4: accounts");
        }

        public static void Create(int idPointSale, long idClient)
        {
            throw new NotImplementedException("issue 4: accounts");
        }
    }

    /// <summary>A profile of a client, which holds its deposit and withdrawal limits.</summary>
    public class ClientProfile
    {
        public long IdClient { get; set; }

        public static List<ClientProfile> LoadAllDefault()
        {
            throw new NotImplementedException("issue 4: accounts");
        }

        public void Create(DataServer ds)
        {
            throw new NotImplementedException("issue 4: accounts");
        }
    }

    /// <summary>The games a client marked as liked.</summary>
    public static class ClientFavorites
    {
        public static void Insert(long idClient, int idMachine)
        {
            throw new NotImplementedException("issue 4: accounts");
        }

        public static void Delete(long idClient, int idMachine)
        {
            throw new NotImplementedException("issue 4: accounts");
        }
    }

    /// <summary>A document image of a client, a row of dbo.ClientDocuments.</summary>
    public class ClientDocuments
    {
        public long IdClient { get; set; }
        public string ContentType { get; set; }
        public string Description { get; set; }
        public string FileName { get; set; }
        public EnStatusClientOLDocument Status { get; set; }
        public string UserName { get; set; }
        public byte[] Photo { get; set; }

        public void Insert(DataServer ds)
        {
            throw new NotImplementedException("issue 4: accounts");
        }
    }
}
