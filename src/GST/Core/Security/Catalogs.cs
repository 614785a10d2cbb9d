/*
 * Loads the name of a reference record by its short id. Country, State, Town, Level, CivilStatus
 * and Ocupation each pass their own table and id column to Catalog.Name, which runs one SELECT
 * through the given DataServer. DocumentType runs its own query because it reads two columns. An
 * id with no row still gives an object, with empty names, never null. UserBasic reads nothing and
 * keeps only the name it is given.
 */
using System;
using System.Data.SqlClient;
using GST.Core.AccessControl;

namespace GST.Core.Security
{
    /// <summary>Reads one row of a small reference table by its id.</summary>
    internal static class Catalog
    {
        /// <summary>
        /// The query is built by putting table, idColumn and id into the SQL text, so table and
        /// idColumn must be actual table and column names. Only the first row is read, and no row
        /// gives string.Empty. Convert.ToString turns a DBNull Name into an empty string as well.
        /// </summary>
        internal static string Name(string table, string idColumn, short id, DataServer ds)
        {
            using (SqlDataReader r = ds.GetReaderSQL(string.Format("SELECT Name FROM dbo.{0} WHERE {1} = {2}", table, idColumn, id)))
                return r.Read() ? Convert.ToString(r[0]) : string.Empty;
        }
    }

    public class Country
    {
        public short IdCountry { get; set; }
        public string Name { get; set; }

        public static Country Load(short id, DataServer ds)
        {
            // For id 3 this reads dbo.Client_Country WHERE IdCountry = 3. The id is kept on the
            // object even when no row matches.
            return new Country { IdCountry = id, Name = Catalog.Name("Client_Country", "IdCountry", id, ds) };
        }
    }

    public class State
    {
        public short IdState { get; set; }
        public string Name { get; set; }

        public static State Load(short id, DataServer ds)
        {
            return new State { IdState = id, Name = Catalog.Name("Client_State", "IdState", id, ds) };
        }
    }

    public class Town
    {
        public short IdTown { get; set; }
        public string Name { get; set; }

        public static Town Load(short id, DataServer ds)
        {
            return new Town { IdTown = id, Name = Catalog.Name("Client_Town", "IdTown", id, ds) };
        }
    }

    public class DocumentType
    {
        public short IdDocumentType { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }

        public static DocumentType Load(short id, DataServer ds)
        {
            // Both names start empty, so an id with no row gives a DocumentType with empty Name
            // and ShortName rather than null.
            DocumentType type = new DocumentType { IdDocumentType = id, Name = string.Empty, ShortName = string.Empty };
            // This reads Name and ShortName in one query, so it cannot use Catalog.Name, which
            // reads only the first column.
            using (SqlDataReader r = ds.GetReaderSQL("SELECT Name, ShortName FROM dbo.DocumentTypes WHERE IdDocumentType = " + id))
                if (r.Read())
                {
                    type.Name = Convert.ToString(r["Name"]);
                    type.ShortName = Convert.ToString(r["ShortName"]);
                }
            return type;
        }
    }

    public class Level
    {
        public short IdLevel { get; set; }
        public string Name { get; set; }

        public static Level Load(short id, DataServer ds)
        {
            return new Level { IdLevel = id, Name = Catalog.Name("Levels", "IdLevel", id, ds) };
        }
    }

    public class CivilStatus
    {
        public short IdCivilStatus { get; set; }
        public string Name { get; set; }

        public static CivilStatus Load(short id, DataServer ds)
        {
            return new CivilStatus { IdCivilStatus = id, Name = Catalog.Name("CivilStatus", "IdCivilStatus", id, ds) };
        }
    }

    public class Ocupation
    {
        public short IdOcupation { get; set; }
        public string Name { get; set; }

        public static Ocupation Load(short id, DataServer ds)
        {
            return new Ocupation { IdOcupation = id, Name = Catalog.Name("Ocupations", "IdOcupation", id, ds) };
        }
    }

    /// <summary>A user of the back office, who is noted as the author of changes.</summary>
    public class UserBasic
    {
        public string UserName { get; set; }

        /// <summary>
        /// Nothing is read through ds; the user returned carries only the name passed in.
        /// </summary>
        public static UserBasic LoadUser(string userName, DataServer ds)
        {
            return new UserBasic { UserName = userName };
        }
    }
}
