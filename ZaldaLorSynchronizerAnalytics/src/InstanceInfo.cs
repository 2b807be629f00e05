/*
 * Immutable value pairing a synchronizer id with its version, stored in each event and exposed
 * through that event's JSON properties.
 */
using System;

namespace ZaldaLor.Synchronizer.Analytics
{
    [Serializable]
    public readonly struct InstanceInfo
    {
        public InstanceInfo(Guid synchronizerId, string synchronizerVersion)
        {
            SynchronizerId = synchronizerId;
            SynchronizerVersion = synchronizerVersion;
        }
        public Guid SynchronizerId { get; }
        public string SynchronizerVersion { get; }
    }
}
