/*
 * Bit flags that can be combined with |. A value of 3 requests both; 0 requests neither.
 */
using System;

namespace ZaldaLor.Synchronizer.Services
{
    [Flags]
    public enum SaveSynchronizationFlags
    {
        SaveSynchronization = 1,
        SaveError = 2
    }
}
