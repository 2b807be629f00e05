/*
 * A data context for repository scanning, with DbSets for configs, repositories, change sets,
 * checkin notes, changes, issue hits, project hits and Git commit index items. Only Configs and
 * GitCommitIndexItems have setters; the rest are get-only.
 */
using ZaldaLor.Synchronizer.Domain.scan;
using System.Data.Entity;

namespace ZaldaLor.Synchronizer.Domain
{
    public interface IRepositoryScanningContext : ISynchronizerContext
	{
		DbSet<JiraCheckinsScanConfig> Configs { get; set; } 
		
		DbSet<TfsRepository> Repositories { get; }

		DbSet<TfsChangeSet> ChangeSets { get; }

		DbSet<TfsCheckinNote> CheckinNotes { get; }

		DbSet<TfsChange> Changes { get; }

		DbSet<IssueHit> IssueHits { get; }

		DbSet<ProjectHit> ProjectHits { get; }

		DbSet<GitCommitIndexItem> GitCommitIndexItems { get; set; }
    }
}
