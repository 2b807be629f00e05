/*
 * Extends the allowed-users list with three lookups for a single TfsUserIdentity: by display name,
 * by account name or by email address.
 */
using ZaldaLor.Synchronizer.Models.Tfs;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Users
{
    public interface ITfsUsersSynchronizationSource : ITfsUsersSource
    {
        TfsUserIdentity LoadTfsIdentityFromDisplayName(string displayName);
        TfsUserIdentity LoadTfsIdentityFromAccountName(string accountName);
        TfsUserIdentity LoadTfsIdentityFromEmail(string emailAddress);
    }
}
