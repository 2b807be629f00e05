/*
 * Declares how to read the software version of the Jira and TFS servers a sync profile points at,
 * and of this synchronizer. Each side has a plain fetch and an update-and-fetch form, and every
 * SoftwareVersion result is marked [NotNull].
 */
using JetBrains.Annotations;
using log4net.Core;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Utils;
using ZaldaLor.Synchronizer.Utils;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.DiscoverVersion
{
	public interface IVersionDiscover
	{
		[NotNull]
		SoftwareVersion FetchJiraVersion([NotNull] SyncProfile profile);

		[NotNull]
		SoftwareVersion UpdateAndFetchJiraVersion([NotNull] SyncProfile profile);

		[NotNull]
		SoftwareVersion Tfs4JiraVersion();

		[NotNull]
		SoftwareVersion FetchTfsVersion([NotNull] SyncProfile profile);

		[NotNull]
		SoftwareVersion UpdateAndFetchTfsVersion([NotNull] SyncProfile profile);

		/// <summary>
		/// Unlike the other members it returns nothing and takes the profile after it has been
		/// changed.
		/// </summary>
		void TryUpdateVersions([NotNull] SyncProfile updatedProfile);
	}
}
