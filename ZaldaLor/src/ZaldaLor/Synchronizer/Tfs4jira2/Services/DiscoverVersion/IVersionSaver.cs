/*
 * Declares how to store a Jira or TFS version string for a sync profile, with one method per side.
 */
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.DiscoverVersion
{
	public interface IVersionSaver
	{
		void SaveJiraVersion(SyncProfile syncProfile, string version);
		void SaveTfsVersion(SyncProfile syncProfile, string version);
	}
}
