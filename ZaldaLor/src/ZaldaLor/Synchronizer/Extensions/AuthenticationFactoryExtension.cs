/*
 * Maps a profile's stored credentials onto IAuthenticationFactory.Create so callers need not pick
 * the fields themselves. The TFS variant passes user, password and domain. The Jira variants pass
 * only user and password, with one overload for SynchronizationProfile and one for SyncProfile.
 */
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Extensions
{
    public static class AuthenticationFactoryExtension
    {
        public static IAuthentication CreateAuthenticationForTfs(this IAuthenticationFactory factory, SynchronizationProfile synchronizationProfile)
        {
            // Arguments go in the order user, password, domain.
            return factory.Create(synchronizationProfile.TfsUser, synchronizationProfile.TfsPassword, synchronizationProfile.TfsDomain);
        }

        public static IAuthentication CreateAuthenticationForJira(this IAuthenticationFactory factory, SynchronizationProfile synchronizationProfile)
        {
            return factory.Create(synchronizationProfile.JiraUser, synchronizationProfile.JiraPassword);
        }

        public static IAuthentication CreateAuthenticationForJira(this IAuthenticationFactory factory, SyncProfile syncProfile)
        {
            return factory.Create(syncProfile.JiraUser, syncProfile.JiraPassword);
        }
    }
}
