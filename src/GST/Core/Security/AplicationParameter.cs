/*
 * Loads every settings row of one application as name/value pairs; Configure.Refresh builds its
 * lookup from this list.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.Security
{
    /// <summary>A setting of an application, a row of dbo.AplicationParameters.</summary>
    public class AplicationParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }

        public static List<AplicationParameter> LoadAll(IdAplication app)
        {
            List<AplicationParameter> list = new List<AplicationParameter>();
            // No matching rows gives an empty list. A NULL Value becomes null, while a NULL Name
            // makes the cast throw.
            using (SqlDataReader r = new MsSQLServer(DataAccess.DSN).GetReaderSQL(
                "SELECT Name, Value FROM dbo.AplicationParameters WHERE IdAplication = " + (short)app))
                while (r.Read())
                    list.Add(new AplicationParameter { Name = (string)r["Name"], Value = r["Value"] as string });
            return list;
        }
    }
}
