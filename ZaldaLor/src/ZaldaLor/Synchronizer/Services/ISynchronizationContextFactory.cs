/*
 * Declares building a SynchronizationContext from a SyncProfile and Jira field metadata that has
 * already been cached, keyed by string.
 */
using System.Collections.Generic;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;

namespace ZaldaLor.Synchronizer.Services
{
    public interface ISynchronizationContextFactory
    {
        SynchronizationContext Create(SyncProfile syncProfile, Dictionary<string,JiraFieldMeta> cachedJiraFieldsMetadata);
    }
}
