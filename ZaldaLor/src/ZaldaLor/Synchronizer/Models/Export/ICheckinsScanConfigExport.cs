/*
 * The export shape of a checkins scan config: its Guid, its Jira URL and a list of TFS
 * repositories.
 */
using ZaldaLor.Synchronizer.Domain.scan;
using System;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Models.Export
{
    public interface ICheckinsScanConfigExport
    {
        Guid Guid { get; }
        string JiraUrl { get; }
        List<TfsRepository> RepoConfigs { get; }
    }
}
