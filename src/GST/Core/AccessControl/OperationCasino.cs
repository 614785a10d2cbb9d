namespace GST.Core.AccessControl
{
    /// <summary>Operations of the casino, as recorded in MvtGame.IdOperation.</summary>
    public enum OperationCasino : short
    {
        RetiroDeFondos = 1060
    }
}
