/*
 * Fills in the missing half of an ItemsLink between Jira issues and TFS work items: the TFS link
 * type from a Jira link type, TFS work item ids from Jira issue keys, or Jira issue keys from TFS
 * work item ids. Each public method changes the ItemsLink it is given and returns that same
 * instance, so calls can be chained. Ids and keys are resolved by loading the item on the other
 * side and reading it through a caster. Load failures and missing custom fields are logged as
 * warnings and become None, but an unmapped link type throws.
 */
namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Enricher
{
    using Domain.Entity;
    using ZaldaLor.Synchronizer.Exceptions;
    using log4net;
    using Model;
    using Newtonsoft.Json.Linq;
    using ZaldaLor.Synchronizer.Services.Selectors.RawData;
    using Sources.Jira;
    using Caster;
    using ZaldaLor.Synchronizer.Extensions;
    using ZaldaLor.Synchronizer.Domain;
    using Connectors.Generic.Models;
    using System.Linq;
    using System.Threading;
    using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;
    using Microsoft.VisualStudio.Services.Common;
    using Microsoft.TeamFoundation.WorkItemTracking.Client;
    using System;


    public class ItemsLinkEnricher
    {
        /// <summary>
        /// Used only by FillTfsWorkItemIds to load the Jira issue for a key; the casters then read
        /// the cross-reference stored on the loaded item.
        /// </summary>
        private readonly IJiraSource jiraSource;
        private readonly JiraSynchronizedWorkItemCaster jiraSynchronizedWorkItemCaster;
        private readonly TfsSynchronizedIssueCaster tfsSynchronizedIssueCaster;

        private static readonly ILog Log = LogManager.GetLogger(typeof(ItemsLinkEnricher));

        /// <summary>
        /// Leaves all three collaborators null, so on an instance built this way only
        /// FillTfsLinkType, which uses none of them, can run.
        /// </summary>
        public ItemsLinkEnricher() {}

        public ItemsLinkEnricher(IJiraSource jiraSource, JiraSynchronizedWorkItemCaster jiraSynchronizedWorkItemCaster, 
            TfsSynchronizedIssueCaster tfsSynchronizedIssueCaster)
        {
            this.jiraSource = jiraSource;
            this.jiraSynchronizedWorkItemCaster = jiraSynchronizedWorkItemCaster;
            this.tfsSynchronizedIssueCaster = tfsSynchronizedIssueCaster;
        }

        /// <summary>
        /// Copies the TFS link type and direction flag from the mapping whose JiraLinkType equals
        /// the link's Jira link type, and asks the TFS connector whether that TFS type has network
        /// topology. If no mapping matches, or the profile has no linking configuration, a
        /// SynchronizationException is thrown before the link is changed.
        /// </summary>
        public virtual ItemsLink FillTfsLinkType(SynchronizationContext context, ItemsLink itemsLink, CancellationToken cancellationToken)
        {
            FindItemLinkTypesMappingByJiraLinkType(context.SynchronizationProfile, itemsLink.JiraLinkType)
                .Match(
                    linkType =>
                    {
                        itemsLink.IsTfsNetworkLinkType = context.TfsConnector.GetLinkTypesSource().DoesLinkTypeHasNetworkTopology(
                                linkType.TfsLinkType, cancellationToken);
                        itemsLink.TfsLinkType = linkType.TfsLinkType;
                        itemsLink.IsLinkDirectionInverted = linkType.IsLinkDirectionInverted;
                    },
                    () => { throw new SynchronizationException($"Could not find mapping for Jira link type: {itemsLink.JiraLinkType} in Items Linking configuration"); }
                );
            
            return itemsLink;
        }

        /// <summary>
        /// Only a present key triggers a lookup; an absent key leaves the matching TFS id as it
        /// was. A lookup can set the id to None when the issue cannot be loaded or lacks the custom
        /// field.
        /// </summary>
        public virtual ItemsLink FillTfsWorkItemIds(ItemsLink itemsLink, SynchronizationProfile synchronizationProfile)
        {
            itemsLink.JiraIssue1Key.IfSome(
                issueKey1 => { itemsLink.TfsWorkItem1Id = GetWorkItemIdForIssueKey(issueKey1, synchronizationProfile); }
            );
            itemsLink.JiraIssue2Key.IfSome(
                issueKey2 => { itemsLink.TfsWorkItem2Id = GetWorkItemIdForIssueKey(issueKey2, synchronizationProfile); }
            );

            return itemsLink;
        }

        /// <summary>
        /// Mirrors FillTfsWorkItemIds: each present TFS id is resolved to a Jira issue key, and an
        /// absent id leaves its key unchanged.
        /// </summary>
        public virtual ItemsLink FillJiraIssueKeys(SynchronizationContext context, ItemsLink itemsLink, CancellationToken cancellationToken)
        {
            itemsLink.TfsWorkItem1Id.IfSome(
                workItemId1 => { itemsLink.JiraIssue1Key = GetIssueKeyForWorkItemId(context, workItemId1, cancellationToken); }
            );
            itemsLink.TfsWorkItem2Id.IfSome(
                workItemId2 => { itemsLink.JiraIssue2Key = GetIssueKeyForWorkItemId(context, workItemId2, cancellationToken); }
            );

            return itemsLink;
        }

        /// <summary>
        /// Only the first ItemsLinkingConfiguration is searched. With an empty list, ?. gives null,
        /// and an unmatched FirstOrDefault also gives null; LanguageExt converts either null to
        /// None.
        /// </summary>
        private LanguageExt.Option<ItemsLinkTypesMapping> FindItemLinkTypesMappingByJiraLinkType(SynchronizationProfile synchronizationProfile,
            int jiraLinkType)
        {
            return synchronizationProfile.ItemsLinkingConfigurations.FirstOrDefault()
                ?.LinkTypesMappings.FirstOrDefault(linkTypesMapping => linkTypesMapping.JiraLinkType.Equals(jiraLinkType));
        }

        /// <summary>
        /// Separate try blocks let the warning tell apart failure to load the issue
        /// (FetchRawDataException) from failure to read the work item id out of it
        /// (MissingCustomFieldException); any other exception propagates.
        /// </summary>
        private LanguageExt.Option<int> GetWorkItemIdForIssueKey(string issueKey, SynchronizationProfile synchronizationProfile)
        {
            JToken issue;
            try
            {
                issue = jiraSource.GetIssue(issueKey, synchronizationProfile);
            }
            catch (FetchRawDataException e)
            {
                Log.Warn($"Could not load linked issue {issueKey}. Reason: '{e.Message}'");
                return LanguageExt.Option<int>.None;
            }

            try
            {
                return jiraSynchronizedWorkItemCaster.GetWorkItemIdFromJiraIssue(issue);
            }
            catch (MissingCustomFieldException e)
            {
                Log.Warn(e.Message);
                return LanguageExt.Option<int>.None;
            }
        }

        private LanguageExt.Option<string> GetIssueKeyForWorkItemId(SynchronizationContext context, int workItemId, CancellationToken cancellationToken)
        {
            IItem tfsItem;
            try
            {
                // Blocks on the async fetch. Only the three exception types in the filter below
                // become None; any other failure propagates to the caller.
                tfsItem = context.TfsConnector.GetItemsSource().GetItem(workItemId, cancellationToken).SynchronouslyGetResult(); 
            }
            catch (Exception e) when(e is VssUnauthorizedException || e is VssServiceException || e is DeniedOrNotExistException)
            {
                Log.Warn($"Could not load linked item #{workItemId}. Reason: '{e.Message}'");               
                return LanguageExt.Option<string>.None;
            }

            try
            {
                return tfsSynchronizedIssueCaster.GetIssueKeyFromWorkItem(tfsItem, context.SynchronizationProfile);
            }
            catch (MissingCustomFieldException e)
            {
                Log.Warn(e.Message);
                return LanguageExt.Option<string>.None;
            }
        }
    }
}
