using System;

namespace GST.Core.Security
{
    /// <summary>The casino's accounting calendar.</summary>
    public static class Teller_CasinoConfigSiac
    {
        /// <summary>The accounting day that an operation made now belongs to.</summary>
        public static DateTime DateApplication()
        {
            return DateTime.Today;
        }
    }
}
