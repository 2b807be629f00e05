/*
 * Resolves TFS user identities by display name, account name or e-mail address. It does this
 * through the identity management service of the project collection named in the synchronization
 * profile. The constructor looks up the collection once and keeps only its identity service, which
 * every lookup then reuses. Each lookup reads a single direct identity with extended properties
 * and wraps it in a TfsUserIdentity, throwing IdentityNotFoundException when nothing matches.
 */
using log4net;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Framework.Common;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Users;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Models.Tfs;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sources.Users
{
    public class TfsSoapUsersSynchronizationSource : ITfsUsersSynchronizationSource, ITfsUsersSource
    {
        private readonly IIdentityManagementService identityManagementService;

        public TfsSoapUsersSynchronizationSource(SynchronizationProfile synchronizationProfile, TfsSoapProjectCollectionSource tfsSoapProjectCollectionSource)
        {
            // synchronizationProfile.TfsCollection is a collection GUID string, which the
            // collection source matches against instance ids.
            var tfsCollectionObject = tfsSoapProjectCollectionSource.GetProjectCollectionObject(synchronizationProfile.TfsCollection);
            identityManagementService = tfsCollectionObject.GetService<IIdentityManagementService>();
        }

        public TfsUserIdentity LoadTfsIdentityFromDisplayName(string displayName)
        {
            try
            {
                // MembershipQuery.Direct and ExtendedProperties are the same in all three lookups,
                // so the lookups differ only in the search factor they use.
                var teamFoundationIdentity = identityManagementService.ReadIdentity(
                    IdentitySearchFactor.DisplayName,
                    displayName,
                    MembershipQuery.Direct,
                    ReadIdentityOptions.ExtendedProperties);

                if (teamFoundationIdentity is null)
                {
                    throw new IdentityNotFoundException($"Could not find TFS user matching Jira display name of {displayName}");
                }

                return new TfsUserIdentity(teamFoundationIdentity);
            }
            catch (MultipleIdentitiesFoundException multipleIdentitiesFoundException)
            {
                // A display name can match several identities; that case is rethrown as
                // MultipleResultException, which lists each match's UniqueName so the caller can
                // see which accounts collided.
                throw new MultipleResultException(multipleIdentitiesFoundException.Message,
                    multipleIdentitiesFoundException.MatchingIdentities.Select(identity => identity.UniqueName));
            }
        }

        public TfsUserIdentity LoadTfsIdentityFromAccountName(string accountName)
        {
            // Unlike the display-name lookup, this one does not translate a multiple-match
            // exception, so any such exception propagates as the service throws it.
            var teamFoundationIdentity = identityManagementService.ReadIdentity(
                IdentitySearchFactor.AccountName,
                accountName,
                MembershipQuery.Direct,
                ReadIdentityOptions.ExtendedProperties);

            if (teamFoundationIdentity is null)
            {
                throw new IdentityNotFoundException($"Could not find TFS user matching Jira login name of {accountName}");
            }
            return new TfsUserIdentity(teamFoundationIdentity);
        }

        public TfsUserIdentity LoadTfsIdentityFromEmail(string emailAddress)
        {
            // Searches by mail address; a missing identity gives IdentityNotFoundException with
            // the address in the message.
            var teamFoundationIdentity = identityManagementService.ReadIdentity(
                IdentitySearchFactor.MailAddress,
                emailAddress,
                MembershipQuery.Direct,
                ReadIdentityOptions.ExtendedProperties);

            if (teamFoundationIdentity is null)
            {
                throw new IdentityNotFoundException($"Could not find TFS user matching Jira mail address of {emailAddress}");
            }
            return new TfsUserIdentity(teamFoundationIdentity);
        }

        public IEnumerable<TfsUserIdentity> AllowedUserIdentities(CancellationToken cancellationToken)
        {
            Log.Warn("Not implemented method");
            return Enumerable.Empty<TfsUserIdentity>();
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsSoapUsersSynchronizationSource));
    }
}
