/*
 * Reads Jira data through selectors from the selector factory: single issues, remote links and the
 * list of link types. Issue tokens are cached per JiraSource instance by issue key, so repeated
 * GetIssue or GetIssueModel calls for the same key reuse the first load. Remote links and link
 * types are fetched again on every call. Each selector receives the clock's current UTC ticks.
 */
using log4net;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using System;
using System.Collections.Generic;
using System.Net;
using System.Reactive.PlatformServices;
using ZaldaLor.Synchronizer.Services.Selectors;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Extensions;
using HttpNotFoundException = ZaldaLor.Synchronizer.Exceptions.HttpNotFoundException;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira
{
    public class JiraSource : IJiraSource
    {
        /// <summary>
        /// Status 424, used to report a missing link-type endpoint as a configuration error.
        /// </summary>
        private const HttpStatusCode FailedDependency = (HttpStatusCode)424;

        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraSource));
        private readonly IJiraIssueFactory jiraIssueFactory;
        private readonly ISelectorFactory selectorFactory;
        private readonly ISystemClock systemClock;

        public JiraSource(IJiraIssueFactory jiraIssueFactory, ISelectorFactory selectorFactory, ISystemClock systemClock)
        {
            this.jiraIssueFactory = jiraIssueFactory ?? throw new ArgumentNullException(nameof(jiraIssueFactory));
            this.selectorFactory = selectorFactory ?? throw new ArgumentNullException(nameof(selectorFactory));
            this.systemClock = systemClock ?? throw new ArgumentNullException(nameof(systemClock));
        }

        /// <summary>
        /// The cache key is only the issue key, not the profile, so a second call with the same key
        /// and another profile returns the token loaded first. Nothing is evicted while the
        /// instance lives.
        /// </summary>
        private readonly Dictionary<string, JToken> alreadyLoadedIssues = new Dictionary<string, JToken>();

        public JToken GetIssue(string issueKey, SynchronizationProfile synchronizationProfile)
        {
            if (!alreadyLoadedIssues.ContainsKey(issueKey))
            {
                Log.Debug("Loading issue " + issueKey + " from Jira");

                ISelector<JToken> selector = selectorFactory.CreateJiraIssueSelector(issueKey, synchronizationProfile, systemClock.UtcNow.Ticks);
                alreadyLoadedIssues[issueKey] = selector.Select();
            }

            return alreadyLoadedIssues[issueKey];
        }

        public IJiraIssue GetIssueModel(string issueKey, SynchronizationContext context)
        {
            var issue = GetIssue(issueKey, context.SynchronizationProfile);
            // Each call builds a new model from the cached token.
            return jiraIssueFactory.CreateJiraIssueModelAsync(context, issue).SynchronouslyGetResult();
        }

        public IRemoteLinkCollection GetRemoteLinks(string issueKey, SyncProfile syncProfile)
        {
            // Not cached: each call creates a new selector and queries Jira again.
            var selector = selectorFactory.CreateIssueRemoteLinksSelector(issueKey, syncProfile, systemClock.UtcNow.Ticks);

            return selector.Select();
        }

        public struct JiraLinkTypeWithLabels
        {
            public int JiraLinkType;
            public string LabelA;
            public string LabelB;
        }
        
        public IList<JiraLinkTypeWithLabels> GetAvailableItemsLinkTypes(SynchronizationProfile syncProfile)
        {
            Log.Debug("Loading issue link types from Jira");

            try
            {
                return selectorFactory.CreateIssueLinksSelector(syncProfile).Select();
            }
            catch (HttpNotFoundException e)
            {
                throw new ConfigurationHttpException(FailedDependency, e.Message);
            }
        }
    }
}
