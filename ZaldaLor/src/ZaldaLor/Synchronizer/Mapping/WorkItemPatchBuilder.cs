/*
 * Builds one JSON Patch document for a TFS work item from a synchronized item. The patch holds
 * field values, the history comment, added and removed work-item relations, remote hyperlinks and
 * new attachments. Every Add and Remove helper appends to the single Patch field, and both
 * CreatePatch and CreateCommentPatch return that same object, so repeated calls on one builder
 * accumulate operations. Mapped fields and relation changes are gated by the profile's
 * synchronize-to-TFS check, and remote links by their own check. The custom field, history and
 * attachments are added outside those checks. Removed links are turned into relation indexes
 * through the relation helper.
 */
using log4net;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Attachments;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Comments;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models.Links;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.RemoteLinks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace ZaldaLor.Synchronizer.Mapping
{
    using Microsoft.VisualStudio.Services.WebApi.Patch;

    using ZaldaLor.Synchronizer.Domain;

    public class WorkItemPatchBuilder
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(WorkItemPatchBuilder));

        /// <summary>
        /// The same document is extended by every operation of this builder and handed out by both
        /// patch methods.
        /// </summary>
        public readonly JsonPatchDocument Patch;

        private const string UrlFragmentDelimiter = "#";

        private const string UrlQueryParameterDelimiter = "&";

        private readonly SynchronizationProfile synchronizationProfile;

        private readonly Domain.Entity.SyncProfile syncProfile;

        private readonly IRelationHelper relationHelper;

        public WorkItemPatchBuilder(SynchronizationProfile synchronizationProfile, IRelationHelper relationHelper)
        {
            this.synchronizationProfile = synchronizationProfile ?? throw new ArgumentNullException(nameof(synchronizationProfile));

            // This entity profile supplies the field mappings, UseTfsHistory and the custom field
            // name used below.
            this.syncProfile = synchronizationProfile.YesIKnowItsWrongButPleaseGiveMeSyncProfileThisOneTime();
            this.relationHelper = relationHelper ?? throw new ArgumentNullException(nameof(relationHelper));
            this.Patch = new JsonPatchDocument();
        }

        /// <summary>
        /// Operations are appended in a fixed order: mapped fields, then the custom field, history,
        /// added relations, removed relations, hyperlinks and attachments.
        /// </summary>
        public async Task<JsonPatchDocument> CreatePatch(IItem item, CancellationToken cancellationToken)
        {
            if (this.synchronizationProfile.ShouldSynchronizeToTfs())
            {
                // Mappings are made distinct by TFS field, so a field mapped more than once is
                // written at most once.
                foreach (var fieldMapping in this.syncProfile.FieldMappings.DistinctBy(fieldMapping => fieldMapping.TfsField)
                    .Where(fieldMapping => WorkItemPatchBuilder.ShouldBeIncluded(fieldMapping, item)))
                {
                    // A missing value becomes an empty string, so the allowed-values check below
                    // never calls ToString on null.
                    var field = item.Fields[fieldMapping.TfsField] ?? string.Empty;
                    string referenceName = item.Fields.ReferenceName(fieldMapping.TfsField);

                    // A value outside the field's allowed list is skipped rather than sent, so the
                    // field keeps its current value.
                    if (!WorkItemPatchBuilder.IsFieldValueAmongAllowedValues(item, fieldMapping, field))
                    {
                        continue;
                    }

                    this.AddField(field, referenceName);
                }
            }

            // When UseTfsHistory is false, the custom field named by TfsJiraCustomFieldName is
            // written even if synchronizing to TFS is off.
            if (!this.syncProfile.UseTfsHistory)
            {
                this.AddField(item.Fields[this.syncProfile.TfsJiraCustomFieldName], item.Fields.ReferenceName(this.syncProfile.TfsJiraCustomFieldName));
            }

            // Jira comments
            if (!item.History.IsNullOrEmpty())
            {
                this.AddField(item.History, "System.History");
            }

            if (this.synchronizationProfile.ShouldSynchronizeToTfs())
            {
                foreach (TfsWorkItemRelation relation in this.relationHelper.GetTfsWorkItemRelations(item))
                {
                    this.AddLink(relation.LinkTypeReferenceName, relation.DestinationItemUrl);
                }

                var indexesToRemove = new List<int>();
                // The relation index is looked up for each removed link. Links with no index found
                // are silently dropped.
                foreach (IItemsLink removedItemLink in item.ItemsLinkCollection.RemovedItemLinks)
                {
                    var elementIndex = await this.relationHelper.GetRelationIndex(item.Id, removedItemLink, cancellationToken);
                    if (elementIndex.HasValue)
                    {
                        indexesToRemove.Add(elementIndex.Value);
                    }
                }

                // Removals run from the highest index down, so earlier removals do not shift later
                // ones. Indexes 2, 5, 2 become 5 then 2; removing 2 first would move the old index
                // 5 to 4.
                foreach (int indexToRemove in indexesToRemove.Distinct().OrderByDescending(index => index))
                {
                    this.RemoveLink(indexToRemove);
                }
            }

            if (this.synchronizationProfile.ShouldSynchronizeRemoteLinksToTfs())
            {
                // Only remote links flagged ShouldBeCreated become hyperlinks.
                foreach (RemoteLink remoteLink in item.RemoteLinkCollection.Where(link => link.ShouldBeCreated))
                {
                    this.AddHyperlink(remoteLink.Url, remoteLink.Title);
                }
            }

            foreach (var newAttachment in item.AttachmentCollection.Where(attachment => attachment.ShouldBeCreated))
            {
                this.AddAttachmentToPatch(newAttachment);
            }

            return this.Patch;
        }

        public JsonPatchDocument CreateCommentPatch(CommentToCreate commentToCreate)
        {
            this.AddField(commentToCreate.Text, "System.History");
            return this.Patch;
        }

        private void AddField(object fieldValue, string referenceName)
        {
            Patch.Add(new JsonPatchOperation
            {
                Operation = this.GetAppropriateOperationTypeToUpdatedField(referenceName),
                Path = $"/fields/{referenceName}",

                // you need to provide empty value for create and replace; otherwise TFS fails with unclear
                // VS403348: An error has occurred while accepting your Team Foundation Server Service Level Agreement.
                // Generally speaking, it seems that TFS expects this parameter be not null
                Value = fieldValue ?? string.Empty
            });
        }

        /// <summary>
        /// System.Tags uses Replace so the whole tag value is overwritten. Every other field uses
        /// Add.
        /// </summary>
        private Operation GetAppropriateOperationTypeToUpdatedField(string referenceName)
        {
            switch (referenceName)
            {
                case "System.Tags":
                    return Operation.Replace;
                default:
                    return Operation.Add;
            }
        }

        /// <summary>
        /// In JSON Patch, the trailing "-" path segment appends the relation at the end of the
        /// relations array.
        /// </summary>
        private void AddLink(string linkTypeReferenceName, string destinationItemUrl)
        {
            /*
             * path - relative URL path of the link as defined in Work Items REST API
             * value consists of rel and url
             */
            Patch.Add(new JsonPatchOperation
            {
                Operation = Operation.Add,
                Path = "/relations/-",
                Value = new
                {
                    rel = linkTypeReferenceName,
                    url = destinationItemUrl
                }
            });
        }

        /// <summary>
        /// The index is a position in the work item's current relations array, as returned by the
        /// relation helper.
        /// </summary>
        private void RemoveLink(int indexToRemove)
        {
            Patch.Add(new JsonPatchOperation
            {
                Operation = Operation.Remove,
                Path = $"/relations/{indexToRemove}",
            });
        }

        /// <summary>
        /// The remote link's title travels as the relation's comment attribute.
        /// </summary>
        private void AddHyperlink(string url, string comment)
        {
            Patch.Add(new JsonPatchOperation
            {
                Operation = Operation.Add,
                Path = "/relations/-",
                Value = new
                {
                    rel = "Hyperlink",
                    url,
                    attributes = new
                    {
                        comment
                    }
                }
            });
        }

        /// <summary>
        /// Excludes pseudo-fields with the ### prefix, the work item type, and fields the item does
        /// not carry. Direction is compared for equality, so only a mapping that is exactly
        /// TFS_To_JIRA is excluded; a combined value that contains that flag still passes.
        /// </summary>
        private static bool ShouldBeIncluded(Domain.Entity.FieldMapping fieldMapping, IItem item)
        {
            return !fieldMapping.TfsField.StartsWith("###TFS4JIRA###") &&
                   !"System.WorkItemType".Equals(fieldMapping.TfsField) &&
                   item.Fields.Contains(fieldMapping.TfsField)
                   && fieldMapping.MappingDirection != MappingDirection.TFS_To_JIRA;
        }

        /// <summary>
        /// A field without an allowed-values list always passes. Otherwise the value's string form
        /// must be in that list.
        /// </summary>
        private static bool IsFieldValueAmongAllowedValues(IItem item, Domain.Entity.FieldMapping fieldMapping, object field)
        {
            return !item.Fields.HasAllowedValues(fieldMapping.TfsField) ||
                   item.Fields.AllowedValuesContain(fieldMapping.TfsField, field.ToString());
        }

        /// <summary>
        /// Attachments go in as AttachedFile relations with a fixed comment. The URL may first be
        /// rewritten so reserved symbols from the file name are encoded.
        /// </summary>
        public void AddAttachmentToPatch(IAttachment attachment)
        {
            string url = this.UrlEncodeHashSymbolInFileName(attachment);

            /*
             * path - relative URL path of the link as defined in Work Items REST API
             * value consists of rel and url
             */
            Patch.Add(new JsonPatchOperation
            {
                Operation = Operation.Add,
                Path = "/relations/-",
                Value = new TfsRestAttachmentRelationForBulkPatch
                {
                    rel = "AttachedFile",
                    url = url,
                    attributes = new
                    {
                        comment = "Attachment synchronized from Jira"
                    }
                }
            });
        }

        /// <summary>
        /// The URL is rewritten only when both the name and the URL contain # or &amp;. The first
        /// query parameter's value is set to the raw name, and the query is rebuilt from the parsed
        /// collection. Any key count other than one is logged but still processed.
        /// </summary>
        private string UrlEncodeHashSymbolInFileName(IAttachment attachment)
        {
            var result = attachment.Url.AbsoluteUri;

            if (ReservedSymbolsLeakedFromAttachmentNameToUrl(attachment))
            {
                var queryParameters = HttpUtility.ParseQueryString(attachment.Url.Query);

                // The guard avoids indexing into an empty key collection when the URL has no
                // query.
                if (queryParameters.Keys.Count > 0)
                {
                    queryParameters[queryParameters.Keys[0]] = attachment.Name;
                }

                if (queryParameters.Keys.Count != 1)
                {
                    Log.Warn($"Unexpected number of keys for TFS attachment file name in bulk patch: {queryParameters}");
                }

                var builder = new UriBuilder(result) { Query = queryParameters.ToString() };
                result = builder.Uri.AbsoluteUri;
            }

            return result;
        }

        private static bool ReservedSymbolsLeakedFromAttachmentNameToUrl(IAttachment attachment)
        {
            // Both conditions must hold. A null URL is treated as an empty string and so yields
            // false.
            return ContainsReservedSymbols(attachment.Name) &&
                ContainsReservedSymbols(attachment.Url?.AbsoluteUri ?? string.Empty);
        }

        /// <summary>
        /// Null or whitespace-only values never count as containing reserved symbols.
        /// </summary>
        private static bool ContainsReservedSymbols(string value)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                (value.Contains(UrlFragmentDelimiter) || value.Contains(UrlQueryParameterDelimiter));
        }

        /// <summary>
        /// The lowercase property names match the keys of the anonymous relation objects used for
        /// links and hyperlinks.
        /// </summary>
        public class TfsRestAttachmentRelationForBulkPatch
        {
            public string rel { get; set; }

            public string url { get; set; }

            public object attributes { get; set; }
        }
    }
}
