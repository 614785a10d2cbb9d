/*
 * Holds a teller movement and its item lines, and writes them to dbo.MvtTeller and
 * dbo.MvtTellerItem through a DataServer. Create inserts the header and takes its new identity as
 * NoMvtTeller, then inserts each item with that number. Load reads a header back by number,
 * without its items. UpdateQR rewrites only Status and Obs, so it needs a NoMvtTeller already set
 * by Create or Load.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using GST.Core.AccessControl;

namespace GST.Core.Teller
{
    /// <summary>One line of a teller movement.</summary>
    public class MvtTellerItem
    {
        /// <summary>
        /// MvtTeller.Create sets this to the header's number, overwriting any earlier value.
        /// </summary>
        public int NoMvtTeller { get; set; }
        public short IdCurrency { get; set; }
        public int IdValue { get; set; }
        public short IdTypeValue { get; set; }
        public decimal Amount { get; set; }
        public bool ValidateInventory { get; set; }
        /// <summary>
        /// Stored as its integer value, 1 or -1.
        /// </summary>
        public enSign Sign { get; set; }
        public int Quantity { get; set; }
    }

    /// <summary>A movement of a teller, a row of dbo.MvtTeller with its items in dbo.MvtTellerItem.</summary>
    public class MvtTeller
    {
        /// <summary>
        /// Zero until Create or Load gives it the database number.
        /// </summary>
        public int NoMvtTeller { get; private set; }
        public short IdTeller { get; set; }
        public short IdOperation { get; set; }
        public string UserName { get; set; }
        public DateTime DateApplication { get; set; }
        public int NoTurn { get; set; }
        public decimal Amount { get; set; }
        public enStatus Status { get; set; }
        public string Obs { get; set; }
        public enSign Sign { get; set; }
        public int IdPointSale { get; set; }
        public short IdMeans { get; set; }
        /// <summary>
        /// Items to insert together with the header; Load does not fill this list.
        /// </summary>
        public List<MvtTellerItem> LMvtTellerItem { get; } = new List<MvtTellerItem>();

        public void Create(DataServer ds)
        {
            // The header must be inserted first, because each item row needs its number.
            // SCOPE_IDENTITY() comes back as a decimal, so it is converted to int.
            NoMvtTeller = Convert.ToInt32(ds.GetScalarSQL(string.Format(
                "INSERT INTO dbo.MvtTeller (IdTeller, IdOperation, UserName, DateApplication, NoTurn, Amount, Status, Obs, Sign, IdPointSale, IdMeans) " +
                "VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}); SELECT SCOPE_IDENTITY()",
                IdTeller, IdOperation, DataServer.Str(UserName), DataServer.Date(DateApplication), NoTurn, DataServer.Num(Amount),
                (short)Status, DataServer.Str(Obs), (int)Sign, IdPointSale, IdMeans)));
            // Each item is given the header's number before its insert, so the objects in memory
            // match the stored rows.
            foreach (MvtTellerItem item in LMvtTellerItem)
            {
                item.NoMvtTeller = NoMvtTeller;
                ds.ExecuteSQL(string.Format(
                    "INSERT INTO dbo.MvtTellerItem (NoMvtTeller, IdCurrency, IdValue, IdTypeValue, Amount, ValidateInventory, Sign, Quantity) " +
                    "VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7})",
                    NoMvtTeller, item.IdCurrency, item.IdValue, item.IdTypeValue, DataServer.Num(item.Amount),
                    DataServer.Bool(item.ValidateInventory), (int)item.Sign, item.Quantity));
            }
        }

        /// <summary>The movement, or null when there is none.</summary>
        public static MvtTeller Load(DataServer ds, int noMvtTeller)
        {
            // Only the header row is read; the items stay in dbo.MvtTellerItem.
            using (SqlDataReader r = ds.GetReaderSQL("SELECT * FROM dbo.MvtTeller WHERE NoMvtTeller = " + noMvtTeller))
            {
                if (!r.Read())
                    return null;
                // The `as string` casts give null for a DBNull UserName or Obs instead of
                // throwing.
                return new MvtTeller
                {
                    NoMvtTeller = noMvtTeller,
                    IdTeller = Convert.ToInt16(r["IdTeller"]),
                    IdOperation = Convert.ToInt16(r["IdOperation"]),
                    UserName = r["UserName"] as string,
                    DateApplication = Convert.ToDateTime(r["DateApplication"]),
                    NoTurn = Convert.ToInt32(r["NoTurn"]),
                    Amount = Convert.ToDecimal(r["Amount"]),
                    Status = (enStatus)Convert.ToInt16(r["Status"]),
                    Obs = r["Obs"] as string,
                    Sign = (enSign)Convert.ToInt32(r["Sign"]),
                    IdPointSale = Convert.ToInt32(r["IdPointSale"]),
                    IdMeans = Convert.ToInt16(r["IdMeans"])
                };
            }
        }

        /// <summary>Saves the movement's status once its payment is settled.</summary>
        public void UpdateQR(DataServer ds)
        {
            // Writes only Status and Obs; other fields changed in memory are not saved.
            ds.ExecuteSQL(string.Format("UPDATE dbo.MvtTeller SET Status = {0}, Obs = {1} WHERE NoMvtTeller = {2}",
                (short)Status, DataServer.Str(Obs), NoMvtTeller));
        }
    }
}
