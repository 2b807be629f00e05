using Ex4 = ZaldaLor.Synchronizer.Domain.Exceptions;
using Synchronizer.WebApi.Contracts;
using Synchronizer.WebApi.Contracts.Enums;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Convertors;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Domain.Exceptions;
using ZaldaLor.Synchronizer.Domain.wizard;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Services.Selectors;
using ZaldaLor.Synchronizer.Synchronization.Common;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Common;
using ZaldaLor.Synchronizer.Tfs4jira2.Converters;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping.Services.Helpers;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Jira;
using ZaldaLor.Synchronizer.Utils.ServiceProviders;
using ZaldaLor.Synchronizer.Validators;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    /// <summary>
    /// Builds the response describing a profile's setup.
    /// </summary>
    public interface IProfileConfigurationMapper
    {
        /// <summary>
        /// With translateOldFilters set, older filters are turned into the current form.
        /// </summary>
        ProfileConfigurationResponse Map(SyncProfile syncProfile, bool translateOldFilters);
    }
}
