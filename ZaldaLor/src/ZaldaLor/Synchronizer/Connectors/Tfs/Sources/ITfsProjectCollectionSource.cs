/*
 * Looks up TFS project collections as string key-value pairs. It gives the whole list, a key by
 * collection name wrapped in an Option, the pair for a profile as a nullable, and an instance Guid
 * that may be null.
 */
using LanguageExt;
using ZaldaLor.Synchronizer.Domain.Entity;
using System;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Sources
{
    public interface ITfsProjectCollectionSource
    {
        List<KeyValuePair<string, string>> GetTfsCollections();

        Option<string> GetCollectionKeyByNameIfSuchCollectionExists(string collectionName);

        KeyValuePair<string, string>? GetProjectCollection(SyncProfile syncProfile);

        Guid? GetProjectCollectionInstanceId();
    }
}
