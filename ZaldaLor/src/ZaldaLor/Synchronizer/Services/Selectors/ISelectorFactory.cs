/*
 * Declares factories for selectors that read Jira metadata and data. These cover field, status,
 * edit and create metadata, sprints, one issue, its remote links and the available issue link
 * types. Some factories work from a saved profile, others from a raw url and credentials.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Services.Jira.Meta;
using ZaldaLor.Synchronizer.Tfs4jira2.Models.Jira;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira;
using SynchronizationProfile = ZaldaLor.Synchronizer.Domain.SynchronizationProfile;

namespace ZaldaLor.Synchronizer.Services.Selectors
{
    public interface ISelectorFactory
    {
        /// <summary>
        /// Each field metadata selector comes paired with a string key, and the sprint selectors
        /// come as a sequence rather than one selector.
        /// </summary>
        IEnumerable<KeyValuePair<string, ISelector<JiraFieldMeta>>> CreateFieldMetaSelectors(SyncProfile syncProfile);

        IEnumerable<ISelector<IEnumerable<JiraGreenHopperSprint>>> CreateSprintSelectors(SyncProfile syncProfile);

        ISelector<JiraFieldMeta> CreateJiraStatusSelector(SyncProfile syncProfile);

        /// <summary>
        /// The issue and remote link selectors also take a UTC tick count supplied by the caller.
        /// </summary>
        ISelector<JToken> CreateJiraIssueSelector(
            string issueKey,
            SynchronizationProfile syncProfile,
            long utcNowTicks);

        ISelector<IRemoteLinkCollection> CreateIssueRemoteLinksSelector(string issueKey, SyncProfile syncProfile,
            long utcNowTicks);

        ISelector<IList<JiraSource.JiraLinkTypeWithLabels>> CreateIssueLinksSelector(SynchronizationProfile syncProfile);

        ISelector<IReadOnlyDictionary<string, JiraFieldEditMeta>> CreateJiraEditMetaSelector(
            string url, string user, string password, string issueKey);

        /// <summary>
        /// Create metadata can be selected in two ways. One uses explicit connection details with a
        /// project id and a cloud flag, and the other uses a profile.
        /// </summary>
        ISelector<JiraCreateMeta> CreateJiraCreateMetaSelector(
            string url, string user, string password, string projectId, bool onDemand);

        ISelector<JiraCreateMeta> CreateJiraCreateMetaSelector(SyncProfile syncProfile);

    }
}
