/*
 * Represents one TFS work item loaded through the REST work item tracking client. After
 * construction only the id and the connection settings are set. Fetch must run before anything
 * else is used, because it fills the project, fields and every collection as well as the type,
 * state, changed date and revision. Fetch makes one GetWorkItemAsync call with all expansions,
 * then passes the returned relations or the id to each collection and awaits their own fetches one
 * after another. Reason fields can be cleared afterwards through the shared Fields object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;

using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Attachments;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Comments;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Fetching;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models.Attachments;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Utils;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models
{
    public class TfsRestItem : IItem, IFetchable
    {
        private readonly TfsCredentials tfsCredentials;
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;
        private readonly ITfsRestTypeFieldsSource tfsFieldsSource;
        private IFetchableItemsLinkCollection fetchableItemsLinkCollection;
        private IFetchableRevisionCollection fetchableRevisionCollection;
        private IRemoteLinkCollection remoteLinkCollection;
        private IAttachmentCollection attachmentCollection;
        private TfsRestVersionControlLinkCollection versionControlLinkCollection;
        private TfsRestCommentCollection commentCollection;
        private readonly bool isCloudTfs;
        private readonly string projectGuid;

        [ExcludeFromCodeCoverage]
        public int Id { get; }

        public IProject Project { get; private set; }

        public IRemoteLinkCollection RemoteLinkCollection => this.remoteLinkCollection;

        public IItemsLinkCollection ItemsLinkCollection => this.fetchableItemsLinkCollection;

        public string TypeName { get; private set; }

        [ExcludeFromCodeCoverage]
        public string History { get; set; } = string.Empty;

        public IFields Fields { get; private set; }

        [ExcludeFromCodeCoverage]
        public IRevisionCollection RevisionCollection => this.fetchableRevisionCollection;

        public int Revision { get; set; }

        public string State { get; private set; }

        /// <summary>
        /// Always reports a change, whatever has been fetched or set.
        /// </summary>
        public bool IsDirty => true;

        public DateTime ChangedDate { get; private set; }

        [ExcludeFromCodeCoverage]
        public ICommentCollection CommentCollection => this.commentCollection;

        public IAttachmentCollection AttachmentCollection => this.attachmentCollection;

        public TfsRestItem(
            int itemId,
            bool isCloudTfs,
            string projectGuid,
            TfsCredentials tfsCredentials,
            ITfsRestConnectionFactory tfsRestConnectionFactory,
            ITfsRestTypeFieldsSource tfsFieldsSource)
        {
            Id = itemId;
            this.isCloudTfs = isCloudTfs;
            this.projectGuid = projectGuid;
            this.tfsCredentials = tfsCredentials ?? throw new ArgumentNullException(nameof(tfsCredentials));
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
            this.tfsFieldsSource = tfsFieldsSource ?? throw new ArgumentNullException(nameof(tfsFieldsSource));
        }

        public IEnumerable<string> GetExternalLinks(string linkType)
        {
            // Needs Fetch to have run first, because the version control collection is assigned
            // only there.
            if (!this.versionControlLinkCollection.Links.ContainsKey(linkType))
            {
                return Enumerable.Empty<string>();
            }

            var externalLinks = this.versionControlLinkCollection.Links[linkType];

            return externalLinks;
        }

        public async Task Fetch(CancellationToken cancellationToken)
        {
            // Each Fetch opens a new connection from the stored credentials.
            var tfsConnection = this.tfsRestConnectionFactory.Create(this.tfsCredentials);
            var workItemTracking = tfsConnection.GetClient<WorkItemTrackingHttpClient>();
            var result = await workItemTracking.GetWorkItemAsync(this.Id, expand: WorkItemExpand.All, cancellationToken: cancellationToken).ConfigureAwait(false);

            // Action has to be taken to ensure that fetched item does not contain any history
            this.History = string.Empty;

            // SetTfsProject method has to be the first taken, since it may throw an exception, which will cause
            // skipping of this work item
            this.SetTfsProject(result);

            // The type name comes from the raw response so that the field source can load that
            // type's definitions. Project is set just above and is passed along.
            var workItemType = result.Fields["System.WorkItemType"].ToString();
            this.Fields = await this.tfsFieldsSource
                .Get(Project, workItemType, result.Fields, tfsCredentials, cancellationToken)
                .ConfigureAwait(false);

            // The same relations list from the single expanded response feeds the item, version
            // control, remote link and attachment collections. Only some of these go on to fetch
            // more data.
            this.fetchableItemsLinkCollection = new TfsRestItemsLinkCollection(result.Relations, this.tfsCredentials, this.tfsRestConnectionFactory);
            await this.fetchableItemsLinkCollection.Fetch(cancellationToken).ConfigureAwait(false);

            this.versionControlLinkCollection = new TfsRestVersionControlLinkCollection(result.Relations, this.tfsCredentials, this.tfsRestConnectionFactory);
            await this.versionControlLinkCollection.Fetch(cancellationToken).ConfigureAwait(false);

            this.fetchableRevisionCollection = new TfsRestRevisionCollection(Id, tfsCredentials, tfsRestConnectionFactory);
            await this.fetchableRevisionCollection.Fetch(cancellationToken).ConfigureAwait(false);

            this.remoteLinkCollection = new TfsRestRemoteLinkCollection(result.Relations);

            this.attachmentCollection = new TfsRestAttachmentCollection(result.Relations);

            this.commentCollection = new TfsRestCommentCollection(this.Id, this.isCloudTfs, this.projectGuid, tfsCredentials, tfsRestConnectionFactory);
            await this.commentCollection.Fetch(cancellationToken).ConfigureAwait(false);

            // These properties are read through the Fields object from the field source rather
            // than from the raw response. The changed date is normalised to UTC.
            this.TypeName = this.Fields["System.WorkItemType"].ToString();
            this.State = this.Fields["System.State"].ToString();
            this.ChangedDate = ((DateTime)this.Fields["System.ChangedDate"]).ToUniversalTime();
            // When the response carries no revision number, Revision keeps its previous value.
            if (result.Rev != null)
            {
                this.Revision = result.Rev.Value;
            }
        }

        [ExcludeFromCodeCoverage]
        private void SetTfsProject(WorkItem workItem)
        {
            // The null-conditional yields null when the fields dictionary is null, and a stored
            // null value is rejected the same way. Both surface as an ArgumentException.
            var sourceProjectName = workItem.Fields?["System.TeamProject"];
            if (sourceProjectName is null)
            {
                throw new ArgumentException("workItem does not contain field System.TeamProject", nameof(workItem.Fields));
            }

            this.Project = new TfsProject(workItem.ProjectId(), sourceProjectName.ToString());
        }

        public void ClearReason()
        {
             ClearField("System.Reason");
        }

        public void ClearResolvedReason()
        {
            ClearField("Microsoft.VSTS.Common.ResolvedReason");
        }

        private void ClearField(string filedName)
        {
            // Before Fetch, Fields is null and clearing does nothing. Names the type does not
            // define are also skipped, so the indexer is never asked for them.
            if (this.Fields == null)
            {
                return;
            }

            if (this.Fields.Contains(filedName))
            {
                this.Fields[filedName] = null;
            }
        }
    }
}
