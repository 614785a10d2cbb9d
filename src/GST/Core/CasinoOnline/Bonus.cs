using System;
using System.Collections.Generic;
using GST.Core.AccessControl;

namespace GST.Core.CasinoOnline
{
    /// <summary>A bonus the casino offers, a row of dbo.Bonus.</summary>
    public class Bonus
    {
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

        public static List<Bonus> LoadAll()
        {
            throw new NotImplementedException("issue 5: bonuses and withdrawals");
        }
    }

    /// <summary>A bonus given to a client and how far it has been played, a row of dbo.MvtBonus.</summary>
    public class MvtBonus
    {
        public enum enStatus : short
        {
            Assigned = 1,
            InProgress = 2
        }

        public int NoMvt { get; set; }
        public string Name { get; set; }
        public DateTime DateAssign { get; set; }
        public decimal Amount { get; set; }
        public decimal AmountPlay { get; set; }
        public decimal AmountFree { get; set; }
        public decimal AmountCurrent { get; set; }
        public string Terms { get; set; }
        public bool MayCancel { get; set; }
        public enStatus Status { get; set; }

        public static List<MvtBonus> LoadAll(long idClient, DataServer ds)
        {
            throw new NotImplementedException("issue 5: bonuses and withdrawals");
        }

        public static MvtBonus LoadMvt(int noMvt, DataServer ds)
        {
            throw new NotImplementedException("issue 5: bonuses and withdrawals");
        }

        /// <summary>The client's bonus in play, or an empty one (NoMvt 0) when there is none.</summary>
        public static MvtBonus LoadActive(long idClient, DataServer ds)
        {
            throw new NotImplementedException("issue 4: accounts");
        }

        public static void Confirm(int noMvt)
        {
            throw new NotImplementedException("issue 5: bonuses and withdrawals");
        }

        public static void Cancel(int noMvt)
        {
            throw new NotImplementedException("issue 5: bonuses and withdrawals");
        }

        public static void Create(int idBonus, long idClient, decimal amount, string obs)
        {
            throw new NotImplementedException("issue 5: bonuses and withdrawals");
        }
    }
}
