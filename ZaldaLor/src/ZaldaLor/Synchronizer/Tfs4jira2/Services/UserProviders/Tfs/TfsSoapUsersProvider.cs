/*
 * Lists TFS users for mapping through the SOAP identity service. It builds the account name of the
 * collection's valid-users group from the profile's collection and a configurable group name, then
 * reads that group with its members. Only Windows user identities that are not themselves groups
 * are kept. Display names shared by several identities are made distinct by appending each
 * identity's unique name, and a group that cannot be found yields an empty list with a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Framework.Common;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping.DTO;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.UserProviders.Tfs
{
    public class TfsSoapUsersProvider : ITfsUsersProvider
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsSoapUsersProvider));

        private const string PROJECT_COLLECTION_DEFAULT_GROUP_NAME = "Project Collection Valid Users";
        /// <summary>
        /// The collection comes first and the group name second, so the collection
        /// "DefaultCollection" gives "[DefaultCollection]\Project Collection Valid Users".
        /// </summary>
        private const string PROJECT_COLLECTION_GROUP_NAME_TEMPLATE = @"[{0}]\{1}";
        private const string TROUBLESHOOTING_LINK = "https://help.example/t4j/doc/sh/error-no-visible-tfs-users";

        private readonly ITfsSoapConnectionFactory tfsSoapConnectionFactory;

        private readonly IConfigService configService;

        public TfsSoapUsersProvider(ITfsSoapConnectionFactory tfsSoapConnectionFactory, IConfigService configService)
        {
            this.tfsSoapConnectionFactory = tfsSoapConnectionFactory;
            this.configService = configService ?? throw new ArgumentNullException("configService");
        }

        public IEnumerable<UserToMap> GetAllAvailableUsers(SynchronizationProfile synchronizationProfile, CancellationToken ct)
        {
            Log.Debug("GetAllAvailableUsers for profile: " + synchronizationProfile.Name);

            var projectCollectionGroupName = ResolveProjectCollectionGroupName(synchronizationProfile.TfsCollection);

            var service = tfsSoapConnectionFactory.Create(synchronizationProfile.TfsCredentials).GetService<IIdentityManagementService>();
            // MembershipQuery.Expanded asks for the group's membership, so that
            // groupIdentity.Members can be read below.
            var groupIdentity = service.ReadIdentity(IdentitySearchFactor.AccountName, projectCollectionGroupName, MembershipQuery.Expanded, ReadIdentityOptions.ExtendedProperties);

            if (groupIdentity == null)
            {
                Log.Warn($"Failed to retrieve users from the following collections: '{projectCollectionGroupName}'. Please visit {TROUBLESHOOTING_LINK} to learn more");
                return Enumerable.Empty<UserToMap>();
            }

            // Identities must have a Windows identity descriptor type and must not be containers;
            // grouping by DisplayName then lets each identity see how many others share its name.
            return service.ReadIdentities(groupIdentity.Members, MembershipQuery.None, ReadIdentityOptions.None)
                .Where(identity => identity.Descriptor.IdentityType == "System.Security.Principal.WindowsIdentity")
                .Where(identity => !identity.IsContainer)
                .ToArray()
                .GroupBy(identity => identity.DisplayName)
                .SelectMany(group => group, TransformIdentityToUserToMap);
        }

        private string ResolveProjectCollectionGroupName(string tfsCollection)
        {
            // The constant is passed to the config service as the default for the
            // "projectCollectionGroupName" key.
            var projectCollectionGroupName = configService.Get("projectCollectionGroupName", PROJECT_COLLECTION_DEFAULT_GROUP_NAME);
            return string.Format(PROJECT_COLLECTION_GROUP_NAME_TEMPLATE, tfsCollection, projectCollectionGroupName);
        }

        /// <summary>
        /// Used as the SelectMany result selector, so it receives the whole group plus one member.
        /// A name that is unique in the list stays as it is; a shared one becomes, for example,
        /// "Build User &lt;DOMAIN\buildA&gt;". The email comes from the Mail attribute in both
        /// cases, with an empty string as the default.
        /// </summary>
        private static UserToMap TransformIdentityToUserToMap(IGrouping<string, TeamFoundationIdentity> groupOfUsersWithSameDisplayName, TeamFoundationIdentity identity)
        {
            if (groupOfUsersWithSameDisplayName.Count() == 1)
            {
                return new UserToMap(identity.DisplayName, identity.DisplayName, identity.GetAttribute("Mail", string.Empty));
            }

            Log.Debug($"Found duplicate display name for user: '{identity.DisplayName}' ({identity.UniqueName}). Creating unique name");
            var uniqueUserName = PrepareUniqueUserName(identity);

            return new UserToMap(uniqueUserName, uniqueUserName, identity.GetAttribute("Mail", string.Empty));
        }

        private static string PrepareUniqueUserName(TeamFoundationIdentity identity)
        {
            return identity.DisplayName + " <" + identity.UniqueName + ">";
        }
    }
}
