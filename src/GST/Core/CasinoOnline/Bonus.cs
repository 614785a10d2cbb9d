/*
 * Reads and changes the casino's bonus offers and the bonuses given to clients, all through
 * hand-built SQL on dbo.Bonus and dbo.MvtBonus. Bonus.LoadAll reads the catalogue on its own
 * connection. MvtBonus moves a given bonus from InProgress to Assigned to Cancelled through
 * status-guarded UPDATEs. Create prices a new grant from the bonus row's Percentage, MaxAmount and
 * Rollover. Every MvtBonus read goes through Read, which joins the bonus row for its name, terms
 * and cancel rule and derives MayCancel.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.CasinoOnline
{
    /// <summary>A bonus the casino offers, a row of dbo.Bonus.</summary>
    public class Bonus
    {
        /// <summary>
        /// Several names share each number, so a Type read from the row equals every name with that
        /// number, and comparing names is comparing numbers.
        /// </summary>
        public enum enType : short
        {
            Ingreso = 1,
            AsignacionPerfil = 1,
            BienvenidaPrimerDepositoSinAp = 1,
            Code = 2,
            Codigo = 2,
            BonoConCodigo = 2,
            Otorgado = 2
        }

        /// <summary>
        /// All three names are the value 1, so any of them matches an active row.
        /// </summary>
        public enum enStatus : short
        {
            Active = 1,
            Activo = 1,
            Enabled = 1
        }

        public int IdBonus { get; set; }
        public enType Type { get; set; }
        public enStatus Status { get; set; }
        public DateTime AssignStartDate { get; set; }
        public DateTime AssignEndDate { get; set; }
        public string BonusCode { get; set; }
        public int? IdPointSale { get; set; }

        /// <summary>Every bonus, whatever its state.</summary>
        public static List<Bonus> LoadAll()
        {
            List<Bonus> all = new List<Bonus>();
            // Uses a fresh MsSQLServer rather than a caller's DataServer, so it reads outside any
            // transaction a caller holds.
            using (SqlDataReader r = new MsSQLServer(DataAccess.DSN).GetReaderSQL("SELECT * FROM dbo.Bonus ORDER BY IdBonus"))
            {
                while (r.Read())
                    all.Add(new Bonus
                    {
                        IdBonus = Convert.ToInt32(r["IdBonus"]),
                        Type = (enType)Convert.ToInt16(r["Type"]),
                        Status = (enStatus)Convert.ToInt16(r["Status"]),
                        AssignStartDate = Convert.ToDateTime(r["AssignStartDate"]),
                        AssignEndDate = Convert.ToDateTime(r["AssignEndDate"]),
                        BonusCode = r["BonusCode"] as string,
                        IdPointSale = r["IdPointSale"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["IdPointSale"])
                    });
            }
            return all;
        }
    }

    /// <summary>
    /// A bonus given to a client and how far it has been played, a row of dbo.MvtBonus. A bonus is given InProgress
    /// (waiting for the client to accept it); Confirm makes it Assigned (accepted: in play); Cancel ends either.
    /// </summary>
    public class MvtBonus
    {
        /// <summary>
        /// Stored as its short number in dbo.MvtBonus.Status; Confirm and Cancel use these numbers
        /// as guards in their WHERE clauses.
        /// </summary>
        public enum enStatus : short
        {
            InProgress = 1,
            Assigned = 2,
            Cancelled = 3
        }

        public int NoMvt { get; set; }
        public long IdClient { get; set; }
        public string Name { get; set; }
        public DateTime DateAssign { get; set; }
        public decimal Amount { get; set; }
        public decimal AmountPlay { get; set; }
        /// <summary>
        /// Set by Create to the bonus times the bonus's Rollover, for example 300 × 10 = 3000.
        /// </summary>
        public decimal AmountFree { get; set; }
        public decimal AmountCurrent { get; set; }
        public string Terms { get; set; }
        /// <summary>
        /// Derived in Read rather than stored in the movement row.
        /// </summary>
        public bool MayCancel { get; set; }
        public enStatus Status { get; set; }

        /// <summary>The client's bonuses, oldest first.</summary>
        public static List<MvtBonus> LoadAll(long idClient, DataServer ds)
        {
            // idClient is numeric, so concatenating it yields a valid WHERE fragment for Read.
            return Read("m.IdClient = " + idClient, ds);
        }

        /// <summary>The bonus movement, or null when there is none.</summary>
        public static MvtBonus LoadMvt(int noMvt, DataServer ds)
        {
            List<MvtBonus> l = Read("m.NoMvt = " + noMvt, ds);
            return l.Count == 0 ? null : l[0];
        }

        /// <summary>The client's bonus in play, or an empty one (NoMvt 0) when there is none.</summary>
        public static MvtBonus LoadActive(long idClient, DataServer ds)
        {
            // When several rows are Assigned, Read's ORDER BY makes the lowest NoMvt win.
            // Returning an empty instance instead of null lets Balance.UpdateGame read NoMvt
            // without a null check.
            List<MvtBonus> l = Read(string.Format("m.IdClient = {0} AND m.Status = {1}", idClient, (short)enStatus.Assigned), ds);
            return l.Count == 0 ? new MvtBonus() : l[0];
        }

        /// <summary>The client accepts a bonus waiting for it (InProgress): it is Assigned, in play.</summary>
        public static void Confirm(int noMvt)
        {
            // The Status = InProgress guard makes this change nothing for a bonus already Assigned
            // or Cancelled, so repeating the call is harmless; no row count is returned.
            new MsSQLServer(DataAccess.DSN).ExecuteSQL(string.Format("UPDATE dbo.MvtBonus SET Status = {1} WHERE NoMvt = {0} AND Status = {2}",
                noMvt, (short)enStatus.Assigned, (short)enStatus.InProgress));
        }

        /// <summary>Cancels a bonus waiting to be accepted or in play.</summary>
        public static void Cancel(int noMvt)
        {
            // A bonus already Cancelled does not match the IN list and stays as it is.
            new MsSQLServer(DataAccess.DSN).ExecuteSQL(string.Format("UPDATE dbo.MvtBonus SET Status = {1} WHERE NoMvt = {0} AND Status IN ({2}, {3})",
                noMvt, (short)enStatus.Cancelled, (short)enStatus.InProgress, (short)enStatus.Assigned));
        }

        /// <summary>Gives the client the bonus that a deposit of amount earned, by the bonus's rules, waiting to be accepted.</summary>
        public static void Create(int idBonus, long idClient, decimal amount, string obs)
        {
            DataServer ds = new MsSQLServer(DataAccess.DSN);
            decimal bonus, rollover;
            using (SqlDataReader r = ds.GetReaderSQL("SELECT Percentage, MaxAmount, Rollover FROM dbo.Bonus WHERE IdBonus = " + idBonus))
            {
                r.Read();
                // The percentage is applied before the cap. Example: a deposit of 1000 at
                // Percentage 50 gives 500; with MaxAmount 300 it becomes 300. Math.Round rounds a
                // midpoint to even, so 0.125 becomes 0.12.
                bonus = Math.Round(amount * Convert.ToDecimal(r["Percentage"]) / 100, 2);
                if (r["MaxAmount"] != DBNull.Value && bonus > Convert.ToDecimal(r["MaxAmount"]))
                    bonus = Convert.ToDecimal(r["MaxAmount"]);
                rollover = Convert.ToDecimal(r["Rollover"]);
            }
            // Amount and AmountCurrent both start at the bonus and AmountPlay at 0. Obs is quoted
            // through DataServer.Str.
            ds.ExecuteSQL(string.Format(
                "INSERT INTO dbo.MvtBonus (IdBonus, IdClient, DateAssign, Amount, AmountPlay, AmountFree, AmountCurrent, Status, Obs) " +
                "VALUES ({0}, {1}, GETDATE(), {2}, 0, {3}, {2}, {4}, {5})",
                idBonus, idClient, DataServer.Num(bonus), DataServer.Num(bonus * rollover), (short)enStatus.InProgress, DataServer.Str(obs)));
        }

        private static List<MvtBonus> Read(string where, DataServer ds)
        {
            List<MvtBonus> l = new List<MvtBonus>();
            // The where text is pasted in as given, so callers must pass a ready SQL condition.
            // The inner JOIN drops any movement whose bonus row is missing.
            using (SqlDataReader r = ds.GetReaderSQL(
                "SELECT m.*, b.Name, b.Terms, b.MayCancel FROM dbo.MvtBonus m JOIN dbo.Bonus b ON b.IdBonus = m.IdBonus WHERE " + where + " ORDER BY m.NoMvt"))
            {
                while (r.Read())
                {
                    MvtBonus m = new MvtBonus
                    {
                        NoMvt = Convert.ToInt32(r["NoMvt"]),
                        IdClient = Convert.ToInt64(r["IdClient"]),
                        Name = r["Name"] as string,
                        DateAssign = Convert.ToDateTime(r["DateAssign"]),
                        Amount = Convert.ToDecimal(r["Amount"]),
                        AmountPlay = Convert.ToDecimal(r["AmountPlay"]),
                        AmountFree = Convert.ToDecimal(r["AmountFree"]),
                        AmountCurrent = Convert.ToDecimal(r["AmountCurrent"]),
                        Terms = r["Terms"] as string,
                        Status = (enStatus)Convert.ToInt16(r["Status"])
                    };
                    // Set after the initializer because it depends on Status: a Cancelled movement
                    // is never cancellable, whatever the bonus allows.
                    m.MayCancel = Convert.ToBoolean(r["MayCancel"]) && m.Status != enStatus.Cancelled;
                    l.Add(m);
                }
            }
            return l;
        }
    }
}
