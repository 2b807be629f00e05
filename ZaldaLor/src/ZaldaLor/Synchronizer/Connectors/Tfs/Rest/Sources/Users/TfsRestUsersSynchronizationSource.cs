/*
 * Resolves TFS user identities for synchronization from one list of graph users that is loaded
 * lazily and then kept. The first lookup by display name, account name or email, or the first
 * request for allowed identities, triggers the paged load; later calls reuse the same list. Every
 * lookup returns the first matching user and throws IdentityNotFoundException when none match.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using LanguageExt;
using Microsoft.VisualStudio.Services.Graph.Client;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Users;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Models.Tfs;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources.Users
{
    public class TfsRestUsersSynchronizationSource : TfsRestUsersSource, ITfsUsersSynchronizationSource
    {
        private readonly TfsCredentials tfsCredentials;
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;
        /// <summary>
        /// Lazy&lt;T&gt; built from a delegate runs the load at most once per instance, even across
        /// threads, and also caches an exception thrown by that load. Because the load gets
        /// CancellationToken.None, it cannot be cancelled.
        /// </summary>
        private readonly Lazy<ReadOnlyCollection<GraphUser>> graphUsers;

public TfsRestUsersSynchronizationSource(TfsCredentials tfsCredentials, ITfsRestConnectionFactory tfsRestConnectionFactory, IConfigService configService)
            : base(tfsCredentials, tfsRestConnectionFactory, configService)
        {
            this.tfsCredentials = tfsCredentials ?? throw new ArgumentNullException(nameof(tfsCredentials));
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
            this.graphUsers = new Lazy<ReadOnlyCollection<GraphUser>>(() => this.PagedGraphUsersFactory(CancellationToken.None));
        }

        public TfsUserIdentity LoadTfsIdentityFromDisplayName(string displayName)
        {
            // The input must equal "DisplayName <PrincipalName>" exactly and with case, e.g.
            // display name "Dev One" and principal "dev1" match only "Dev One <dev1>".
            Option<GraphUser> maybeGraphUser = this.graphUsers.Value.Find(user => $"{user.DisplayName} <{user.PrincipalName}>".Equals(displayName));
            return maybeGraphUser.Match<TfsUserIdentity>(
                Some: user => new TfsUserIdentity(user, true),
                None: () => throw new IdentityNotFoundException($"Could not find TFS user matching Jira display name of {displayName}"));
        }

        public TfsUserIdentity LoadTfsIdentityFromAccountName(string accountName)
        {
            // The account name is compared ordinally, with case, against PrincipalName.
            Option<GraphUser> maybeGraphUser = this.graphUsers.Value.Find(user => user.PrincipalName.Equals(accountName));
            return maybeGraphUser.Match<TfsUserIdentity>(
                Some: user => new TfsUserIdentity(user, true),
                None: () => throw new IdentityNotFoundException($"Could not find TFS user matching Jira account name of {accountName}"));
        }

        public TfsUserIdentity LoadTfsIdentityFromEmail(string emailAddress)
        {
            // Exact, case-sensitive comparison; a user with a null MailAddress is skipped.
            Option<GraphUser> maybeGraphUser = this.graphUsers.Value.Find(user => user.MailAddress != null && user.MailAddress.Equals(emailAddress));
            return maybeGraphUser.Match<TfsUserIdentity>(
                Some: user => new TfsUserIdentity(user, true),
                None: () => throw new IdentityNotFoundException($"Could not find TFS user matching Jira email address of {emailAddress}"));
        }

        /// <summary>
        /// The token is not used here, because the users come from the cached list.
        /// </summary>
        protected override IEnumerable<TfsUserIdentity> FindAllAllowedUserIdentities(CancellationToken cancellationToken)
        {
            return GetAllowedIdentities(this.graphUsers.Value);
        }

    }
}
