/*
 * Teller sign and status values, where pairs of names share a number: Add and Positive are 1,
 * Anulado and Cancelado are 3.
 */
namespace GST.Core.Teller
{
    public enum enSign
    {
        Add = 1,
        Positive = 1,
        Subtract = -1,
        Negative = -1
    }

    /// <summary>Status of a teller movement.</summary>
    public enum enStatus : short
    {
        Normal = 1,
        Applied = 1,
        Pending = 2,
        Anulado = 3,
        Cancelado = 3
    }
}
