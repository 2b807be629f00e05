/*
 * Fills a UserMapping's Jira account id, display name and username from the users provider, looked
 * up by the mapping's current Jira username. If the user is found, all three values are copied,
 * and any that are missing become empty strings. If the user is not found or the lookup throws,
 * only the display name is set, to the username. The same instance is mutated and returned;
 * nothing is saved here.
 */
using LanguageExt;
using log4net;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using System;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.UserProviders;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Migrations.UserMappings
{
    public class UserMappingEnricher
    {
        private readonly JiraUsersProvider jiraUsersProvider;
        private static readonly ILog Log = LogManager.GetLogger(typeof(UserMappingEnricher));

        public UserMappingEnricher(JiraUsersProvider jiraUsersProvider)
        {
            this.jiraUsersProvider = jiraUsersProvider;
        }

        /// <summary>
        /// Example: for JiraUsername "jdoe" with no match, JiraDisplayName becomes "jdoe" and
        /// JiraAccountId is left as it was.
        /// </summary>
        public UserMapping Enrich(SynchronizationProfile synchronizationProfile, UserMapping userMapping)
        {
            GetJiraUserInfoForUsername(synchronizationProfile, userMapping.JiraUsername)
                .Some(info => EnrichMappingWithJiraUserInfo(userMapping, info))
                .None(() => PropagateJustJiraUsername(userMapping));

            return userMapping;
        }


        public void EnrichMappingWithJiraUserInfo(UserMapping userMapping, JiraUserInfo jiraUserInfo)
        {
            Log.Debug($"Enriching UserMapping(Id={userMapping.Id}) with JiraUserInfo");
            userMapping.JiraAccountId = jiraUserInfo.AccountId.Match(accountId => accountId, () => String.Empty);
            userMapping.JiraDisplayName = jiraUserInfo.DisplayName.Match(displayName => displayName, () => String.Empty);
            // The username is replaced by the provider's value, so it can become empty when the
            // provider returns no username.
            userMapping.JiraUsername = jiraUserInfo.UserName.Match(username => username, () => String.Empty);
        }

        public void PropagateJustJiraUsername(UserMapping userMapping)
        {
            Log.Debug($"Enriching UserMapping(Id={userMapping.Id}) with just username");
            userMapping.JiraDisplayName = userMapping.JiraUsername;
        }

        /// <summary>
        /// An exception from the provider is logged and turned into None, so Enrich falls back to
        /// copying the username.
        /// </summary>
        private Option<JiraUserInfo> GetJiraUserInfoForUsername(SynchronizationProfile synchronizationProfile, string username)
        {
            try
            {
                return jiraUsersProvider.GetUserForProfileByUsername(synchronizationProfile, username);
            }
            catch (Exception e)
            {
                Log.Error("Error occured when enriching UserMapping", e);
            }

            return Option<JiraUserInfo>.None;
        }
    }
}
