/*
 * Holds small per-client records: notes, the point of sale, profiles, favourite games and document
 * images, each one or two plain SQL statements on its own table. Methods that take a DataServer
 * run on the caller's connection and can share its transaction. The others create a new
 * MsSQLServer on DataAccess.DSN for every statement. Values are formatted into the SQL, with text
 * quoted through DataServer.Str.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.CasinoOnline
{
    /// <summary>Notes on a client's account: who did what, a row of dbo.ClientNotes each.</summary>
    public static class ClientNotes
    {
        public static void Insert(long idClient, string text, string userName)
        {
            new MsSQLServer(DataAccess.DSN).ExecuteSQL(string.Format("INSERT INTO dbo.ClientNotes (IdClient, Text, UserName) VALUES ({0}, {1}, {2})",
                idClient, DataServer.Str(text), DataServer.Str(userName)));
        }
    }

    /// <summary>The point of sale a client belongs to, a row of dbo.ClientPointSale.</summary>
    public static class ClientPointSale
    {
        public static bool IsAsigned(long idClient)
        {
            // Answers true when any row exists for the client, since GetScalarSQL gives null when
            // the query returns no row.
            return new MsSQLServer(DataAccess.DSN).GetScalarSQL("SELECT IdPointSale FROM dbo.ClientPointSale WHERE IdClient = " + idClient) != null;
        }

        public static void Create(int idPointSale, long idClient)
        {
            // Does not call IsAsigned itself, so a caller that skips that check can insert a
            // second row for the client.
            new MsSQLServer(DataAccess.DSN).ExecuteSQL(string.Format("INSERT INTO dbo.ClientPointSale (IdClient, IdPointSale) VALUES ({0}, {1})",
                idClient, idPointSale));
        }
    }

    /// <summary>A profile of a client, which holds its deposit and withdrawal limits; dbo.Profiles and dbo.ClientProfiles.</summary>
    public class ClientProfile
    {
        public int IdProfile { get; set; }
        public long IdClient { get; set; }

        /// <summary>The profiles every new client gets.</summary>
        public static List<ClientProfile> LoadAllDefault()
        {
            List<ClientProfile> list = new List<ClientProfile>();
            // The string 'true' is compared against IsDefault. IdClient is left at 0, so the
            // caller must set it on each profile before calling Create.
            using (SqlDataReader r = new MsSQLServer(DataAccess.DSN).GetReaderSQL("SELECT IdProfile FROM dbo.Profiles WHERE IsDefault = 'true' ORDER BY IdProfile"))
                while (r.Read())
                    list.Add(new ClientProfile { IdProfile = Convert.ToInt32(r["IdProfile"]) });
            return list;
        }

        public void Create(DataServer ds)
        {
            // Uses the caller's ds, so linking profiles can commit or roll back together with the
            // client's other inserts.
            ds.ExecuteSQL(string.Format("INSERT INTO dbo.ClientProfiles (IdClient, IdProfile) VALUES ({0}, {1})", IdClient, IdProfile));
        }
    }

    /// <summary>The games a client marked as liked, rows of dbo.ClientFavorites.</summary>
    public static class ClientFavorites
    {
        public static void Insert(long idClient, int idMachine)
        {
            // Deleting first means inserting the same game twice leaves a single row. The delete
            // and the insert go through separate DataServer instances, not one transaction.
            Delete(idClient, idMachine);
            new MsSQLServer(DataAccess.DSN).ExecuteSQL(string.Format("INSERT INTO dbo.ClientFavorites (IdClient, IdMachine) VALUES ({0}, {1})", idClient, idMachine));
        }

        public static void Delete(long idClient, int idMachine)
        {
            new MsSQLServer(DataAccess.DSN).ExecuteSQL(string.Format("DELETE FROM dbo.ClientFavorites WHERE IdClient = {0} AND IdMachine = {1}", idClient, idMachine));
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
            // Status is written as its short number, and Photo goes through DataServer.Bytes.
            ds.ExecuteSQL(string.Format(
                "INSERT INTO dbo.ClientDocuments (IdClient, ContentType, Description, FileName, Status, UserName, Photo) VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6})",
                IdClient, DataServer.Str(ContentType), DataServer.Str(Description), DataServer.Str(FileName), (short)Status,
                DataServer.Str(UserName), DataServer.Bytes(Photo)));
        }
    }
}
