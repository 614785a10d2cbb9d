using System;

namespace GST.Core.Security
{
    /// <summary>Status of a client, stored as one character. Active is declared last so that 'A' shows as "Active".</summary>
    public enum EnStatusClient
    {
        Activate = 'P',
        STATUS_ACTIVED = 'A',
        Active = 'A'
    }

    public enum EnClientSex
    {
        M = 'M',
        F = 'F'
    }

    [Flags]
    public enum enOptionsPasswords
    {
        BeNotEqual = 1,
        MustHaveLetters = 2,
        MustHaveNumbers = 4,
        MustHaveUpperCase = 8,
        MustHaveLowerCase = 16,
        Numbers = 32,
        Lower = 64,
        Upper = 128,
        ValidateBreaks = 256
    }

    public enum IdAplication : short
    {
        LandeTix = 1
    }
}
