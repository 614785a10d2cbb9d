using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.Teller
{
    /// <summary>A tax or commission charged on a teller operation, a row of dbo.Taxes.</summary>
    public class Tax
    {
        public short IdTax { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public decimal Percentage { get; set; }
        public Value Value { get; set; }

        public static List<Tax> LoadTaxesByOperation(short idOperation)
        {
            DataServer ds = new MsSQLServer(DataAccess.DSN);
            List<Tax> taxes = new List<Tax>();
            List<int> values = new List<int>();
            using (SqlDataReader r = ds.GetReaderSQL("SELECT * FROM dbo.Taxes WHERE IdOperation = " + idOperation + " ORDER BY IdTax"))
                while (r.Read())
                {
                    taxes.Add(new Tax
                    {
                        IdTax = Convert.ToInt16(r["IdTax"]),
                        Name = (string)r["Name"],
                        ShortName = (string)r["ShortName"],
                        Percentage = Convert.ToDecimal(r["Percentage"])
                    });
                    values.Add(Convert.ToInt32(r["IdValue"]));
                }
            for (int i = 0; i < taxes.Count; i++)
                taxes[i].Value = Value.Load(values[i], ds);
            return taxes;
        }

        /// <summary>A purchase of amount that includes the tax at rate: the base it is charged on, what is bought, the tax.</summary>
        public static void CalcTaxBuy(decimal amount, decimal rate, out decimal taxBase, out decimal net, out decimal taxValue)
        {
            taxBase = Math.Round(amount / (1 + rate), 2);
            net = taxBase;
            taxValue = amount - net;
        }

        /// <summary>A payment of amount that bears the tax at rate: the tax and what is paid out.</summary>
        public static void CalcTaxPay(decimal amount, decimal rate, ref decimal tax, ref decimal net)
        {
            tax = Math.Round(amount * rate, 2);
            net = amount - tax;
        }
    }
}
