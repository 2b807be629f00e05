/*
 * Offers the display names of the identities that the users source allows, for user-name fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources.AllowedValuesSources
{
    public class UserAllowedValuesSource : IAllowedValuesSource
    {
        private readonly TfsCredentials tfsCredentials;
        private readonly TfsUsersViewSourceFactory tfsUsersViewSourceFactory;
        private readonly IConfigService configService;
        public UserAllowedValuesSource(TfsCredentials tfsCredentials, TfsUsersViewSourceFactory tfsUsersViewSourceFactory, IConfigService configService)
        {
            this.tfsCredentials = tfsCredentials ?? throw new ArgumentNullException("tfsCredentials");
            this.tfsUsersViewSourceFactory = tfsUsersViewSourceFactory ?? throw new ArgumentNullException("tfsUsersViewSourceFactory");
            this.configService = configService ?? throw new ArgumentNullException("configService");
        }

        /// <summary>
        /// The users source is built from the stored credentials and config on each call. Only the
        /// display name of each identity is kept, and identities sharing a display name are not
        /// merged.
        /// </summary>
        public IEnumerable<ValueWithLabel> GetAllowedValues(string projectId, string fieldName, SynchronizationProfile synchronizationProfile, CancellationToken cancellationToken)
        {
            return tfsUsersViewSourceFactory.GetUsersSource(tfsCredentials, configService)
                .AllowedUserIdentities(cancellationToken)
                .Select(identity => new ValueWithLabel(identity.DisplayName));
        }
    }
}
