/*
 * Declares applying an API hierarchy setting to a profile.
 */
using Synchronizer.WebApi.Contracts;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Services.Jira;
using ZaldaLor.Synchronizer.Services.Selectors;
using ZaldaLor.Synchronizer.Services.Selectors.IssueType;
using ZaldaLor.Synchronizer.Services.Selectors.Meta;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Tfs4jira2.Extensions;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Utils;
using SynchronizationProfile = ZaldaLor.Synchronizer.Domain.SynchronizationProfile;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Services
{
    public interface IHierarchyService
    {
        /// <summary>
        /// Applying is synchronous and takes no cancellation token, unlike the fields, item types,
        /// statuses and subtasks setup services, which each take one.
        /// </summary>
        void SetUpInProfile(SyncProfile syncProfile, Hierarchy hierarchy);
    }
}
