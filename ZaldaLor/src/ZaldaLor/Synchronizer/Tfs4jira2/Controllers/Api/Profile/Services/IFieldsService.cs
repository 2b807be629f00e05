/*
 * Declares applying a collection of API field mappings to a profile, with a cancellation token.
 * The collection is passed as read-only.
 */
using Synchronizer.WebApi.Contracts;
using System.Collections.Generic;
using System.Threading;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Services
{
    public interface IFieldsService
    {
        void SetUpInProfile(SyncProfile syncProfile, IReadOnlyCollection<FieldsMapping> fields, CancellationToken cancellationToken);
    }
}
