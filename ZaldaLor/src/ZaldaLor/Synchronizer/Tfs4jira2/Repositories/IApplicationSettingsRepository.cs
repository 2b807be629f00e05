/*
 * Declares string settings storage: one value read by key, and a batch of key-value pairs saved at
 * once.
 */
using System.Collections.Generic;
using System.Data.Entity;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Repositories
{
    public interface IApplicationSettingsRepository
    {
        string GetByKey(string key);

        void Save(KeyValuePair<string, string>[] settings);
    }
}
