/*
 * Builds a teller operation from the database. The constructor reads the operation's Sign from
 * dbo.TellerOperations and throws ArgumentException for an unknown id. When loadDetails is true,
 * it also loads the operation's means of payment and its values, and each id becomes a Value
 * through Value.Load on the same DataServer.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.Teller
{
    /// <summary>A means of payment that a teller operation accepts, and the value it is booked as.</summary>
    public class MeansPayment
    {
        public short IdMeans { get; set; }
        public Value Value { get; set; }
    }

    /// <summary>An operation a teller makes, a row of dbo.TellerOperations with its means and values.</summary>
    public class TypeOperation
    {
        public enum enOperation : short
        {
            enMPBuy = 1010,
            MercadoPagoOutInBet = 1015,
            WalletPurchaseEcommerce = 1016,
            Payment = 1060
        }

        public short IdOperation { get; private set; }
        public int Sign { get; private set; }
        public List<MeansPayment> LMeansPayment { get; } = new List<MeansPayment>();
        public List<Value> LValues { get; } = new List<Value>();

        public TypeOperation(short idOperation, bool loadDetails)
        {
            DataServer ds = new MsSQLServer(DataAccess.DSN);
            IdOperation = idOperation;
            object sign = ds.GetScalarSQL("SELECT Sign FROM dbo.TellerOperations WHERE IdOperation = " + idOperation);
            if (sign == null)
                throw new ArgumentException("Operación inexistente: " + idOperation);
            Sign = Convert.ToInt32(sign);
            // With loadDetails false, both lists stay empty and only IdOperation and Sign are set.
            if (!loadDetails)
                return;
            // Ids are collected first and Value.Load runs only after both readers are closed, so
            // no Value.Load query runs while a reader on ds is still open.
            List<KeyValuePair<short, int>> means = new List<KeyValuePair<short, int>>();
            List<int> values = new List<int>();
            using (SqlDataReader r = ds.GetReaderSQL("SELECT IdMeans, IdValue FROM dbo.TellerOperationMeans WHERE IdOperation = " + idOperation + " ORDER BY IdMeans"))
                while (r.Read())
                    means.Add(new KeyValuePair<short, int>(Convert.ToInt16(r["IdMeans"]), Convert.ToInt32(r["IdValue"])));
            // Values keep the table's Position order, while means are ordered by IdMeans.
            using (SqlDataReader r = ds.GetReaderSQL("SELECT IdValue FROM dbo.TellerOperationValues WHERE IdOperation = " + idOperation + " ORDER BY Position"))
                while (r.Read())
                    values.Add(Convert.ToInt32(r["IdValue"]));
            foreach (KeyValuePair<short, int> m in means)
                LMeansPayment.Add(new MeansPayment { IdMeans = m.Key, Value = Value.Load(m.Value, ds) });
            foreach (int v in values)
                LValues.Add(Value.Load(v, ds));
        }
    }
}
