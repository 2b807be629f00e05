/*
 * Sorts a TFS work item's relations into version control links. Fetch loads the server's artifact
 * link types and keeps the Git commit and VersionControl changeset ones. For each relation whose
 * name attribute equals one of those link types, it appends the relation URL to Links under
 * "Commit" or "Changeset". Links starts with these two keys and empty lists, and stays empty until
 * Fetch runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanguageExt;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Fetching;
using ZaldaLor.Synchronizer.Tfs4jira2.Utils;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models.Links
{
    public class TfsRestVersionControlLinkCollection : IFetchable
    {
        public Dictionary<string, List<string>> Links { get; }

        private const string COMMIT_ARTIFACT_TYPE = "Commit";
        private const string CHANGESET_ARTIFACT_TYPE = "Changeset";
        private const string GIT_TOOL_TYPE = "Git";
        private const string VERSION_CONTROL_TOOL_TYPE = "VersionControl";
        private const string NAME_ATTRIBUTE = "name";

        private readonly IList<WorkItemRelation> relations;
        private readonly TfsCredentials tfsCredentials;
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;

        public TfsRestVersionControlLinkCollection(
            IEnumerable<WorkItemRelation> relations,
            TfsCredentials tfsCredentials,
            ITfsRestConnectionFactory tfsRestConnectionFactory)
        {
            if (relations == null)
            {
                relations = Enumerable.Empty<WorkItemRelation>();
            }
            // Relations are copied before the null checks below, so a null relation list is
            // accepted while a null credential or factory still throws.
            this.relations = relations.ToList();

            this.tfsCredentials = tfsCredentials ?? throw new ArgumentNullException(nameof(tfsCredentials));
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));

            this.Links = new Dictionary<string, List<string>>()
            {
                { COMMIT_ARTIFACT_TYPE, new List<string>() },
                { CHANGESET_ARTIFACT_TYPE, new List<string>() }
            };
        }

        public async Task Fetch(CancellationToken cancellationToken)
        {
            // No server call is made when there are no relations, which leaves both lists in Links
            // empty.
            if (relations.IsNullOrEmpty())
            {
                return;
            }

            var connection = tfsRestConnectionFactory.Create(tfsCredentials);
            var workItemHttpClient = connection.GetClient<Microsoft.TeamFoundation.WorkItemTracking.WebApi.WorkItemTrackingHttpClient>();

            var versionControlArtifactLinks = await GetVersionControlArtifactLinks(workItemHttpClient, cancellationToken).ConfigureAwait(false);

            // URLs are appended to the lists, so a repeated Fetch adds them again.
            foreach (var relation in relations)
            {
                // After the filter the artifact type is always Commit or Changeset, so the Links
                // indexer finds its key.
                GetAssociatedVersionControlArtifactLink(relation, versionControlArtifactLinks)
                    .IfSome(artifactLink => Links[artifactLink.ArtifactType].Add(relation.Url));
            }
        }

        private async Task<IEnumerable<WorkArtifactLink>> GetVersionControlArtifactLinks(WorkItemTrackingHttpClient workItemHttpClient, CancellationToken cancellationToken)
        {
            var artifactLinks = await workItemHttpClient.GetWorkArtifactLinkTypesAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

            return artifactLinks.Filter(link => IsGitCommitLink(link) || IsChangesetLink(link));
        }

        private Option<WorkArtifactLink> GetAssociatedVersionControlArtifactLink(WorkItemRelation relation, IEnumerable<WorkArtifactLink> versionControlArtifactLinks)
        {
            // A relation without a name attribute cannot be matched and is skipped.
            if (!relation.Attributes.ContainsKey(NAME_ATTRIBUTE))
            {
                return Option<WorkArtifactLink>.None;
            }

            // string.Equals(object) matches only when the attribute is a string with the same
            // value; FirstOrDefault gives null on no match, which the implicit conversion to
            // Option turns into None.
            return versionControlArtifactLinks.FirstOrDefault(link => link.LinkType.Equals(relation.Attributes[NAME_ATTRIBUTE]));
        }

        private static bool IsChangesetLink(WorkArtifactLink link)
        {
            // Both artifact type and tool type must match ordinally, so a Changeset artifact from
            // any tool other than VersionControl is left out.
            return link.ArtifactType.Equals(CHANGESET_ARTIFACT_TYPE) && link.ToolType.Equals(VERSION_CONTROL_TOOL_TYPE);
        }

        private static bool IsGitCommitLink(WorkArtifactLink link)
        {
            return link.ArtifactType.Equals(COMMIT_ARTIFACT_TYPE) && link.ToolType.Equals(GIT_TOOL_TYPE);
        }
    }
}
