using System;
using System.Data.SqlClient;
using System.Text;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.CasinoOnline
{
    /// <summary>A client as the online casino sees it: its registration, deposits and withdrawals.</summary>
    public class Client : GST.Core.Security.Client
    {
        /// <summary>Operations that are deposits of a client.</summary>
        private const string Deposits = "1010, 1011, 1013, 1014";

        /// <summary>Inserts the client and takes the new IdClient.</summary>
        public void Create()
        {
            string[,] columns = Columns();
            StringBuilder names = new StringBuilder(), values = new StringBuilder();
            for (int i = 0; i < columns.GetLength(0); i++)
            {
                names.Append(i == 0 ? "" : ", ").Append(columns[i, 0]);
                values.Append(i == 0 ? "" : ", ").Append(columns[i, 1]);
            }
            IdClient = Convert.ToInt64(new MsSQLServer(DataAccess.DSN).GetScalarSQL(
                "INSERT INTO dbo.Clients (" + names + ") VALUES (" + values + "); SELECT SCOPE_IDENTITY()"));
        }

        /// <summary>Whether the client has ever made a deposit that was accepted.</summary>
        public static bool HasCharges(long idClient)
        {
            return new MsSQLServer(DataAccess.DSN).GetScalarSQL(string.Format(
                "SELECT m.NoMvtGame FROM dbo.MvtGame m JOIN dbo.MvtGameAccount a ON a.NoMvtGame = m.NoMvtGame " +
                "WHERE m.IdClient = {0} AND m.IdOperation IN ({1}) AND a.Status = {2}", idClient, Deposits, (short)MvtGameAccount.enStatus.Accepted)) != null;
        }

        /// <summary>Throws, with a message for the client, when a deposit of amount passes a limit of its profiles.</summary>
        public static void SegmentationCanSale(long idClient, decimal amount, DataServer ds)
        {
            decimal? maxDeposit, maxDepositDay;
            Limits(idClient, ds, out maxDeposit, out maxDepositDay, out _);
            if (maxDeposit != null && amount > maxDeposit)
                throw new InvalidOperationException(string.Format("El monto máximo por depósito es $ {0:#,##0.00}", maxDeposit));
            if (maxDepositDay == null)
                return;
            decimal today = Convert.ToDecimal(ds.GetScalarSQL(string.Format(
                "SELECT COALESCE(SUM(m.Amount), 0) FROM dbo.MvtGame m JOIN dbo.MvtGameAccount a ON a.NoMvtGame = m.NoMvtGame " +
                "WHERE m.IdClient = {0} AND m.IdOperation IN ({1}) AND a.Status = {2} AND m.TSMvt >= CAST(GETDATE() AS date)",
                idClient, Deposits, (short)MvtGameAccount.enStatus.Accepted)));
            if (today + amount > maxDepositDay)
                throw new InvalidOperationException(string.Format("El monto máximo de depósitos por día es $ {0:#,##0.00}", maxDepositDay));
        }

        /// <summary>Whether a withdrawal of amount is paid without approval, as the client's profiles say.</summary>
        public static bool SegmentationCanPays(long idClient, decimal amount, DataServer ds)
        {
            decimal? maxPay;
            Limits(idClient, ds, out _, out _, out maxPay);
            return maxPay == null || amount <= maxPay;
        }

        /// <summary>The tightest limits of the client's profiles; null where none sets one.</summary>
        private static void Limits(long idClient, DataServer ds, out decimal? maxDeposit, out decimal? maxDepositDay, out decimal? maxPay)
        {
            using (SqlDataReader r = ds.GetReaderSQL(
                "SELECT MIN(p.MaxDeposit) AS MaxDeposit, MIN(p.MaxDepositDay) AS MaxDepositDay, MIN(p.MaxPayWithoutApproval) AS MaxPay " +
                "FROM dbo.Profiles p JOIN dbo.ClientProfiles cp ON cp.IdProfile = p.IdProfile WHERE cp.IdClient = " + idClient))
            {
                r.Read();
                maxDeposit = r["MaxDeposit"] as decimal?;
                maxDepositDay = r["MaxDepositDay"] as decimal?;
                maxPay = r["MaxPay"] as decimal?;
            }
        }
    }
}
