/*
 * Declares management of a profile's items linking configuration. It covers reading the
 * configuration, adding and deleting link type mappings, listing the link types each side offers,
 * and copying the configuration between profiles.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Models.Tfs;
using ZaldaLor.Synchronizer.Services.Comments;
using ZaldaLor.Synchronizer.Services.Jira;
using ZaldaLor.Synchronizer.Services.Jira.Comments;

using ZaldaLor.Synchronizer.Tfs4jira2.Extensions;
using ZaldaLor.Synchronizer.Tfs4jira2.Queries;
using ZaldaLor.Synchronizer.Tfs4jira2.Queries.FieldQueries;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments.Jira;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments.Tfs;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Tfs4jira2.Utils;
using ZaldaLor.Synchronizer.Utils.Jira;
using SynchronizationProfile = ZaldaLor.Synchronizer.Domain.SynchronizationProfile;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Configuration.Services
{
    public interface IItemsLinkingConfigurationService
    {
        ItemsLinkingConfiguration GetItemsLinkingConfiguration(SyncProfile syncProfile);

        /// <summary>
        /// Adding needs the owning profile and returns a mapping, while deleting, below, needs only
        /// the mapping's integer id.
        /// </summary>
        ItemsLinkTypesMapping AddLinksTypeMapping(SyncProfile syncProfile, ItemsLinkTypesMapping newLinkTypesMapping);

        void DeleteLinksTypeMapping(int linkTypesMappingId);

        /// <summary>
        /// Returns both sides at once: Item1 holds the Jira link types with labels and Item2 the
        /// TFS ones. This is the only method here that takes a cancellation token.
        /// </summary>
        Tuple<
            IList<Synchronization.Sources.Jira.JiraSource.JiraLinkTypeWithLabels>, 
            IList<TfsLinkTypeWithLabels>> GetAvailableValues(
                SynchronizationProfile synchronizationProfile, CancellationToken cancellationToken);

        /// <summary>
        /// Returns only the Jira half of the values above, with no cancellation token.
        /// </summary>
        IList<Synchronization.Sources.Jira.JiraSource.JiraLinkTypeWithLabels> GetJiraAvailableValues(
            SynchronizationProfile synchronizationProfile);

        /// <summary>
        /// Takes the source profile first and the target second, so the argument order sets the
        /// direction of the copy.
        /// </summary>
        SyncProfile CopyItemsLinkingConfiguration(SyncProfile sourceProfile, SyncProfile targetProfile);
    }
}
