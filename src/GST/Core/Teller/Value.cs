/*
 * Maps rows of dbo.TellerValues onto Value objects through one private reader, Read, which either
 * fills an existing instance (LoadPrimaryCurrency) or a new one (Load). Load reuses the caller's
 * DataServer instead of creating one, as Tax.LoadTaxesByOperation does when it loads the value of
 * each tax it has read.
 */
using System;
using System.Data.SqlClient;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.Teller
{
    public class CurrencyType
    {
        public short IdCurrency { get; set; }
    }

    public class TypeValue
    {
        public short IdTypeValue { get; set; }
    }

    /// <summary>A value a teller handles (cash, a payment means, a tax), a row of dbo.TellerValues.</summary>
    public class Value
    {
        public int IdValue { get; set; }
        public CurrencyType CurrencyType { get; set; } = new CurrencyType();
        public TypeValue TypeValue { get; set; } = new TypeValue();
        public decimal Denomination { get; set; } = 1;
        public int Sign { get; set; } = 1;

        /// <summary>Becomes the cash value of the primary currency.</summary>
        public void LoadPrimaryCurrency()
        {
            // Only the first primary-currency row by IdValue is used. If no row is flagged, Read
            // returns null, which is dropped here, and this instance keeps its current fields,
            // such as Denomination 1 and Sign 1 on a new Value.
            Read("SELECT * FROM dbo.TellerValues WHERE IsPrimaryCurrency = 'true' ORDER BY IdValue", this);
        }

        internal static Value Load(int idValue, DataServer ds)
        {
            return Read("SELECT * FROM dbo.TellerValues WHERE IdValue = " + idValue, new Value(), ds);
        }

        private static Value Read(string sql, Value v, DataServer ds = null)
        {
            using (SqlDataReader r = (ds ?? new MsSQLServer(DataAccess.DSN)).GetReaderSQL(sql))
            {
                // With no row, the object passed in is returned as null rather than half filled,
                // so Load gives null for an unknown id.
                if (!r.Read())
                    return null;
                v.IdValue = Convert.ToInt32(r["IdValue"]);
                v.CurrencyType = new CurrencyType { IdCurrency = Convert.ToInt16(r["IdCurrency"]) };
                v.TypeValue = new TypeValue { IdTypeValue = Convert.ToInt16(r["IdTypeValue"]) };
                v.Denomination = Convert.ToDecimal(r["Denomination"]);
                v.Sign = Convert.ToInt32(r["Sign"]);
            }
            return v;
        }
    }
}
