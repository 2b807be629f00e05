/*
 * Lists TFS users for mapping from the REST users view source, turning each allowed identity into
 * a UserToMap built from its display name and email.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Users;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping.DTO;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.UserProviders.Tfs
{
    public class TfsRestUsersProvider : ITfsUsersProvider
    {
        private readonly ITfsUsersViewSource tfsUsersViewSource;

        public TfsRestUsersProvider(ITfsUsersViewSource tfsUsersViewSource)
        {
            this.tfsUsersViewSource = tfsUsersViewSource;
        }

        public IEnumerable<UserToMap> GetAllAvailableUsers(SynchronizationProfile synchronizationProfile, CancellationToken ct)
        {
            // The display name fills both of the first two UserToMap arguments, and Select is
            // deferred, so the conversion happens only when the caller enumerates the result.
            return tfsUsersViewSource.AllowedUserIdentities(ct).Select(user => new UserToMap(user.DisplayName, user.DisplayName, user.Email));
        }
    }
}
