/*
 * Declares filter setup for a profile from an API query filter, and removal of a profile's
 * filters.
 */
using System;
using System.Data.Entity.Core;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Queries;
using ZaldaLor.Synchronizer.Tfs4jira2.Queries.FieldQueries;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using SynchronizationProfile = ZaldaLor.Synchronizer.Domain.SynchronizationProfile;
using Microsoft.TeamFoundation.VersionControl.Client;
using log4net;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using FilterType = ZaldaLor.Synchronizer.Domain.Entity.FilterType;
using Filter = Synchronizer.WebApi.Contracts.Filter;
using Synchronizer.WebApi.Contracts;
using Exception = System.Exception;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Services.Jira;
using ZaldaLor.Synchronizer.Services.Jira.Meta;
using ZaldaLor.Synchronizer.Services.Selectors;
using ZaldaLor.Synchronizer.Services.Selectors.Meta;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Services
{
    public interface IFiltersService
    {
        /// <summary>
        /// Setup works from a single query filter for the whole profile rather than from a list of
        /// filters.
        /// </summary>
        void SetUpInProfile(SyncProfile syncProfile, QueryFilter queryFilter);

        /// <summary>
        /// Clear needs only the profile and has no filter argument to narrow what gets removed.
        /// </summary>
        void Clear(SyncProfile syncProfile);
    }
}
