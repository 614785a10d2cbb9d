namespace GST.Core.CasinoOnline
{
    /// <summary>Operations of a game movement (MvtGame.IdOperation), a row of dbo.Operations each.</summary>
    public enum IdOperation : short
    {
        CHARGE_MERCADOPAGO = 1011,
        REFUND_MERCADOPAGOATR = 1012
    }

    public enum MvtCasinoOperations : short
    {
        Recharge = 1011
    }

    /// <summary>Accounts of a client's balance; the casino keeps one, the total.</summary>
    public enum BalanceTypes : short
    {
        Total = 1
    }

    public static class PlayerAccount
    {
        public enum enAccountsType : short
        {
            PLAYERS = 1
        }
    }

    public enum EnStatusClientOLDocument : short
    {
        Activate = 1
    }
}
