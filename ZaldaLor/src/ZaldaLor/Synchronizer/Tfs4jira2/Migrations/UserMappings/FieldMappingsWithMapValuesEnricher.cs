/*
 * Rewrites stored Jira user-field mappings so that Jira usernames are replaced by Jira account
 * ids. Enrich keeps only the profile's field mappings whose Jira side is a user field, whose TFS
 * side is not a TFS user-name field, and whose mode is MapValue. For each value mapping of those,
 * and for each of those mappings with a non-empty TFS default, it looks the username up through
 * the users provider. When an account id comes back, it loads the row by id in a fresh database
 * context, overwrites it and saves. The objects held in syncProfile are not changed; only the
 * database rows are.
 */
using log4net;
using LanguageExt;
using Microsoft.VisualStudio.Services.Common;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using System;
using System.Linq;
using LanguageExt.UnsafeValueAccess;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Sources;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Helpers;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.UserProviders;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Migrations.UserMappings
{
    public class FieldMappingsWithMapValuesEnricher
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FieldMappingsWithMapValuesEnricher));
        private readonly SyncProfile syncProfile;
        private readonly JiraUsersProvider jiraUsersProvider;
        /// <summary>
        /// Built once in the constructor from syncProfile and reused for every user lookup; Enrich
        /// builds a separate profile for the field meta source.
        /// </summary>
        private readonly SynchronizationProfile synchronizationProfile;
        private readonly TfsFieldMetaSourceFactory tfsFieldMetaSourceFactory;
        private readonly IConfigService configService;

        public FieldMappingsWithMapValuesEnricher(SyncProfile syncProfile, JiraUsersProvider jiraUsersProvider,
            TfsFieldMetaSourceFactory tfsFieldMetaSourceFactory, IConfigService configService)
        {
            this.syncProfile = syncProfile;
            this.jiraUsersProvider = jiraUsersProvider;
            this.tfsFieldMetaSourceFactory = tfsFieldMetaSourceFactory ?? throw new ArgumentNullException(nameof(tfsFieldMetaSourceFactory));
            this.configService = configService ?? throw new ArgumentNullException(nameof(configService));
            this.synchronizationProfile = new SynchronizationProfile(syncProfile);
        }

        public void Enrich()
        {
            var tfsFieldMetaSource = tfsFieldMetaSourceFactory.GetFieldMetaSource(new SynchronizationProfile(this.syncProfile), configService);
            // A mapping passes only if all three filters hold, for example a Jira assignee field
            // mapped value by value to a TFS field that is not a TFS user-name field.
            var jiraUserFieldMappings = syncProfile.FieldMappings
                .Filter(fieldMapping => fieldMapping.IsJiraFieldUserField)
                .Filter(fieldMapping => !tfsFieldMetaSource.IsTfsUserNameField(fieldMapping, System.Threading.CancellationToken.None))
                .Filter(fieldMapping => fieldMapping.MappingMode == MappingMode.MapValue);

            jiraUserFieldMappings
                .SelectMany(jiraUserFieldMapping => jiraUserFieldMapping.ValueMappings)
                .ToList()
                .ForEach(valueMapping =>
                {
                    var jiraUsername = valueMapping.JiraValue;

                    TryToReplaceUsernameWithAccountIdInValueMapping(jiraUsername, valueMapping);
                });

            // Mappings with a null or empty TFS default are skipped, so no lookup is made for an
            // empty username.
            jiraUserFieldMappings.Filter(fieldMapping => !String.IsNullOrEmpty(fieldMapping.TfsDefaultValue))
                         .ForEach(fieldMapping =>
                    {
                    var jiraUsername = fieldMapping.TfsDefaultValue;

                    TryToReplaceUsernameWithAccountIdInFieldMapping(jiraUsername, fieldMapping);
                });
        }

        /// <summary>
        /// Does nothing when no account id is found; otherwise only the TfsDefaultValue column of
        /// the row with the same Id is rewritten.
        /// </summary>
        private void TryToReplaceUsernameWithAccountIdInFieldMapping(string jiraUsername, FieldMapping fieldMapping)
        {
            GetAccountIdForJiraUsername(synchronizationProfile, jiraUsername)
                .IfSome(accountId =>
                {
                    // Each update opens its own context and saves at once, so an earlier update
                    // stays saved even if a later one fails.
                    using (var ctx = DbContextProvider.GetContext())
                    {
                        var updatedFieldMapping = ctx.FieldMappings.Find(fieldMapping.Id);
                        // If the row no longer exists, Find returns null and nothing is written.
                        if (updatedFieldMapping != null)
                        {
                            updatedFieldMapping.TfsDefaultValue = accountId;
                            ctx.SaveChanges();
                        }
                    }
                });
        }

        private void TryToReplaceUsernameWithAccountIdInValueMapping(string jiraUsername, ValueMapping valueMapping)
        {
            // Same pattern as the field-mapping update, but it rewrites JiraValue on the
            // value-mapping row found by Id.
            GetAccountIdForJiraUsername(synchronizationProfile, jiraUsername)
                .IfSome(accountId =>
                {
                    using (var ctx = DbContextProvider.GetContext())
                    {
                        var updatedValueMapping = ctx.ValueMappings.Find(valueMapping.Id);
                        if (updatedValueMapping != null)
                        {
                            updatedValueMapping.JiraValue = accountId;
                            ctx.SaveChanges();
                        }
                    }
                });
        }

        /// <summary>
        /// Returns None when the user is not found, when the found user has no account id (the
        /// AccountId option is passed through by Match), or when the lookup throws; the exception
        /// is logged and not rethrown.
        /// </summary>
        private Option<String> GetAccountIdForJiraUsername(SynchronizationProfile synchronizationProfile, string jiraUsername)
        {
            try
            {
                Option<JiraUserInfo> jiraUserInfo = jiraUsersProvider.GetUserForProfileByUsername(synchronizationProfile, jiraUsername);
                return jiraUserInfo.Match(
                    userInfo => userInfo.AccountId,
                    () => Option<String>.None);
            }
            catch (Exception e)
            {
                Log.Error($"Error occured when fetching Jira user(username={jiraUsername})", e);
            }

            return Option<string>.None;
        }
    }
}
