/*
 * Looks up a teller user's point of sale in dbo.TellerUsers with one scalar query, and throws
 * ArgumentException when the query gives null.
 */
using System;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.Teller
{
    /// <summary>A user who works a teller, and the point of sale it belongs to.</summary>
    public class TellerUser
    {
        public string UserName { get; private set; }
        public int IdPointSale { get; private set; }

        public static TellerUser Load(string userName)
        {
            object idPointSale = new MsSQLServer(DataAccess.DSN).GetScalarSQL(
                "SELECT IdPointSale FROM dbo.TellerUsers WHERE UserName = " + DataServer.Str(userName));
            if (idPointSale == null)
                throw new ArgumentException("Usuario de caja inexistente: " + userName);
            // The id comes back as an object and is converted, so any integer column type
            // converts.
            return new TellerUser { UserName = userName, IdPointSale = Convert.ToInt32(idPointSale) };
        }
    }
}
