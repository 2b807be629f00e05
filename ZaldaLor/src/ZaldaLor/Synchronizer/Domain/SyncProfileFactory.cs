/*
 * Implements ISyncProfileFactory by building a new SyncProfile for the given Guid.
 */
using System;

namespace ZaldaLor.Synchronizer.Domain {
    public class SyncProfileFactory : ISyncProfileFactory
    {
        public Entity.SyncProfile Create(Guid guid)
        {
            return new Entity.SyncProfile(guid);
        }
    }
}
