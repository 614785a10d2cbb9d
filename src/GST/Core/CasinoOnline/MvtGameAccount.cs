/*
 * Writes the payment side of a game movement to dbo.MvtGameAccount. Create inserts the row keyed
 * by NoMvtGame, and Update rewrites every other column of that row.
 */
using System;
using GST.Core.AccessControl;

namespace GST.Core.CasinoOnline
{
    /// <summary>The payment side of a game movement (provider, state, notes), a row of dbo.MvtGameAccount.</summary>
    public class MvtGameAccount
    {
        /// <summary>
        /// Names that share a number are the same value: Normal, Confirm and Accepted are all 1, so
        /// Status == Accepted holds for a row stored as Normal. Status is stored as its short
        /// number, so the database never sees which name was used.
        /// </summary>
        public enum enStatus : short
        {
            Normal = 1,
            Confirm = 1,
            Accepted = 1,
            Pending = 2,
            Processing = 2,
            Procesed = 2,
            Proccessed = 2,
            Anulado = 3,
            Cancelado = 3,
            Cancel = 3,
            Error = 4,
            Rejected = 5,
            PROCESSED_SUCCESSFULLY_REQUEST_WITHDRAW = 6,
            WaithCancelLandeTix = 7,
            PendientedePago = 7,
            CancelLandeTix = 8,
            SolicitudPendiente = 9
        }

        /// <summary>
        /// Settable only inside the assembly. Create and Update both key the row by it, so it must
        /// hold the movement's number before either is called.
        /// </summary>
        public int NoMvtGame { get; internal set; }
        public string Provider { get; set; }
        public enStatus Status { get; set; }
        public string Obs { get; set; }
        public int NoMvtTeller { get; set; }
        public DateTime? DateTimeCancel { get; set; }
        public string NroCard { get; set; }

        internal void Create(DataServer ds)
        {
            ds.ExecuteSQL(string.Format(
                "INSERT INTO dbo.MvtGameAccount (NoMvtGame, Provider, Status, Obs, NoMvtTeller, DateTimeCancel, NroCard) VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6})",
                NoMvtGame, DataServer.Str(Provider), (short)Status, DataServer.Str(Obs), NoMvtTeller, DataServer.Date(DateTimeCancel), DataServer.Str(NroCard)));
        }

        public void Update(DataServer ds)
        {
            ds.ExecuteSQL(string.Format(
                "UPDATE dbo.MvtGameAccount SET Provider = {1}, Status = {2}, Obs = {3}, NoMvtTeller = {4}, DateTimeCancel = {5}, NroCard = {6} WHERE NoMvtGame = {0}",
                NoMvtGame, DataServer.Str(Provider), (short)Status, DataServer.Str(Obs), NoMvtTeller, DataServer.Date(DateTimeCancel), DataServer.Str(NroCard)));
        }
    }
}
