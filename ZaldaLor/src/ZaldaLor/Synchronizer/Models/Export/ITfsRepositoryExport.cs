/*
 * The export shape of a scanned repository. It holds TFS connection and folder settings, long
 * revision bounds and int scan limits, plus Git repository fields with a nullable start date.
 */
using System;

namespace ZaldaLor.Synchronizer.Models.Export
{
    public interface ITfsRepositoryExport
    {
        Guid Guid { get; }
        string Url { get; }
        string UserName { get; }
        string Domain { get; }
        string Collection { get; }
        string Folder { get; }
        string Version { get; }
        long StartRevision { get; }
        long MaxRevision { get; }
        int ScanSize { get; }
        int MaxScannedFiles { get; }
        bool HostedTfs { get; }
        bool Enabled { get; }

        bool GitRepo { get; }
        string GitRepoId { get; }
        string GitRepoName { get; }
        string GitProject { get; }
        DateTime? GitStartDate { get; }
    }
}
