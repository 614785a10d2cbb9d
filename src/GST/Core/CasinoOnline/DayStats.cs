/*
 * Sums one day's dbo.MvtGame amounts into four totals by operation code in a single query. The
 * deposit codes match Client's Deposits list, and the withdrawal code equals
 * OperationCasino.RetiroDeFondos.
 */
using System;
using System.Data.SqlClient;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.CasinoOnline
{
    /// <summary>The totals of a day's movements.</summary>
    public class DayStats
    {
        public DateTime Day { get; private set; }
        public decimal Bets { get; private set; }
        public decimal Wins { get; private set; }
        public decimal Deposits { get; private set; }
        public decimal Withdrawals { get; private set; }

        /// <summary>
        /// The time of day is dropped: the range runs from day.Date up to, but not including, the
        /// next midnight, so a movement at 00:00 of the next day is left out.
        /// </summary>
        public static DayStats Load(DateTime day)
        {
            using (SqlDataReader r = new MsSQLServer(DataAccess.DSN).GetReaderSQL(string.Format(
                "SELECT COALESCE(SUM(CASE WHEN IdOperation = 1000 THEN Amount END), 0) AS Bets, " +
                "COALESCE(SUM(CASE WHEN IdOperation BETWEEN 1050 AND 1055 THEN Amount END), 0) AS Wins, " +
                "COALESCE(SUM(CASE WHEN IdOperation IN (1010, 1011, 1013, 1014) THEN Amount END), 0) AS Deposits, " +
                "COALESCE(SUM(CASE WHEN IdOperation = 1060 THEN Amount END), 0) AS Withdrawals " +
                "FROM dbo.MvtGame WHERE TSMvt >= {0} AND TSMvt < {1}", DataServer.Date(day.Date), DataServer.Date(day.Date.AddDays(1)))))
            {
                // An aggregate with no GROUP BY always yields one row. COALESCE turns an empty
                // total into 0 instead of DBNull, so the conversions below hold on a day with no
                // movements.
                r.Read();
                return new DayStats
                {
                    Day = day.Date,
                    Bets = Convert.ToDecimal(r["Bets"]),
                    Wins = Convert.ToDecimal(r["Wins"]),
                    Deposits = Convert.ToDecimal(r["Deposits"]),
                    Withdrawals = Convert.ToDecimal(r["Withdrawals"])
                };
            }
        }
    }
}
