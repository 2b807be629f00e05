/*
 * Tells an initial sync from a periodic one, with lowercase EnumMember names.
 */
using System.Runtime.Serialization;

namespace ZaldaLor.Synchronizer.Analytics.Enums
{
    public enum SyncMode
    {
        [EnumMember(Value = "initial")]
        Initial,

        [EnumMember(Value = "periodic")]
        Periodic
    }
}
