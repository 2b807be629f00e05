using Synchronizer.WebApi.Contracts;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services.Selectors;
using ZaldaLor.Synchronizer.Synchronization.Common;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Validators;
using Fields = ZaldaLor.Synchronizer.Utils.Constants.Fields;
using JiraProjectType = ZaldaLor.Synchronizer.Utils.Jira.JiraProjectType;
using JiraField = Atlassian.Jira.JiraField;
using Common_Fields = ZaldaLor.Synchronizer.Utils.Constants.Common.Fields;
using System.Threading;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Services
{
    /// <summary>
    /// Saves subtask mappings into a profile.
    /// </summary>
    public interface ISubtasksService
    {
        void SetUpInProfile(SyncProfile syncProfile, SubtaskMapping subtasksMapping, CancellationToken cancellationToken);
    }
}
