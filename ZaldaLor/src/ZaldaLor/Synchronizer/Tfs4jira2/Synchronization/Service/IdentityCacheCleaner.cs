/*
 * Calls prune on the shared static TfsIdentityCaster.Cache with the profile's TFS collection and a
 * fixed one-hour span; the class keeps no state of its own.
 */
using ZaldaLor.Synchronizer.Mapping;
using System;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Service
{
    using ZaldaLor.Synchronizer.Connectors.Generic.Models;
    using ZaldaLor.Synchronizer.Connectors.Generic.Sources;
    using ZaldaLor.Synchronizer.Domain.Entity;

    public class IdentityCacheCleaner
    {
        public virtual void PruneCache(SyncProfile syncProfile)
        {
            TfsIdentityCaster.Cache.prune(syncProfile.TfsCollection, TimeSpan.FromHours(1));
        }
    }

}
