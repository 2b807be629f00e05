/*
 * Declares applying an API subtask mapping to a profile, synchronously and with a cancellation
 * token. It has the same SetUpInProfile shape as the other profile setup services.
 */
using Synchronizer.WebApi.Contracts;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services.Selectors;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using JiraProjectType = ZaldaLor.Synchronizer.Utils.Jira.JiraProjectType;
using System.Threading;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Services
{
    public interface ISubtasksService
    {
        void SetUpInProfile(SyncProfile syncProfile, SubtaskMapping subtasksMapping, CancellationToken cancellationToken);
    }
}
