/*
 * Declares how to list the TFS users available for user mapping in a synchronization profile, as
 * UserToMap items, with cancellation.
 */
using System.Collections.Generic;
using System.Threading;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping.DTO;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.UserProviders.Tfs
{
	public interface ITfsUsersProvider
	{
		IEnumerable<UserToMap> GetAllAvailableUsers(SynchronizationProfile synchronizationProfile, CancellationToken ct);
	}
}
