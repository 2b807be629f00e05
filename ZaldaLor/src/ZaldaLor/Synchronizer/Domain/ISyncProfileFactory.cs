/*
 * Creates a SyncProfile for a Guid that the caller supplies.
 */
using ZaldaLor.Synchronizer.Domain.Entity;
using System;

namespace ZaldaLor.Synchronizer.Domain
{
    public interface ISyncProfileFactory
    {
        SyncProfile Create(Guid guid);
    }
}
