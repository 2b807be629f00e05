/*
 * Stores application settings as key/value rows in the database, opening a new context for each
 * call. GetByKey reads one value by its key, and Save writes a whole batch of pairs and commits
 * them together.
 */
using System.Collections.Generic;
using System.Data.Entity.Migrations;
using System.Linq;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Extensions;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Repositories
{
    public class ApplicationSettingsRepository : IApplicationSettingsRepository
    {
        public string GetByKey(string key)
        {
            using (var context = DbContextProvider.GetContext())
            {
                // Find treats the key as the primary key. An unknown key gives null rather than an
                // exception.
                return context.ApplicationSettings.Find(key)?.Value;
            }
        }

        public void Save(KeyValuePair<string, string>[] settings)
        {
            using (var context = DbContextProvider.GetContext())
            {
                var entities = settings
                    .Map(setting => new ApplicationSetting(setting.Key, setting.Value))
                    .ToArray();
                // AddOrUpdate matches on the entity key: an existing key gets its value
                // overwritten, and a new key is inserted.
                context.ApplicationSettings.AddOrUpdate(entities);
                context.SaveChanges();
            }
        }
    }
}
