/*
 * Converts between TFS user identities and login names, display names and e-mail addresses. When
 * the profile sets UseCustomAdUserProperty, the conversion goes through Active Directory. The
 * identity lookups first resolve the project collection instance id from the profile, then ask a
 * static TfsIdentityCasterCache, shared by all instances, passing delegates that query the TFS
 * user source or the directory. With the directory option, a login is resolved to a directory user
 * through the configured identity type, and for an identity the configured attribute is read back
 * from its directory entry. Disabled accounts are skipped in both directions. A display name that
 * matches several identities falls back to a login-name lookup.
 */
using log4net;

using Microsoft.TeamFoundation.Client;
using Microsoft.VisualStudio.Services.WebApi;

using Newtonsoft.Json.Linq;

using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Users;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Models.Tfs;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace ZaldaLor.Synchronizer.Mapping
{
    // https://stackoverflow.com/questions/16326294/how-to-create-a-managed-equivalent-of-a-null-object-pattern
    public class TfsIdentityCaster
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsIdentityCaster));

        /// <summary>
        /// Adds no members, so an instance behaves as an empty JObject that only its type sets
        /// apart from other JObjects.
        /// </summary>
        public class NullJiraJtoken : JObject
        {
        }

        /// <summary>
        /// Set once in the static constructor, so entries stored by one instance are visible to
        /// every instance. The lookup methods keep collections apart by passing the collection
        /// instance id as the first argument.
        /// </summary>
        public static TfsIdentityCasterCache Cache { get; private set; }

        static TfsIdentityCaster()
        {
            Cache = new TfsIdentityCasterCache();
        }

        private readonly TfsProjectCollectionSourceFactory tfsProjectCollectionSourceFactory;

        public TfsIdentityCaster(TfsProjectCollectionSourceFactory tfsProjectCollectionSourceFactory)
        {
            this.tfsProjectCollectionSourceFactory = tfsProjectCollectionSourceFactory ?? throw new ArgumentNullException(nameof(tfsProjectCollectionSourceFactory));
        }

        #region GetUserLoginFromTfsIdentity

        /// <summary>
        /// Returns the user identity to synchronize to TFS, depending on profile for domain specific scenarios etc.
        /// </summary>
        public string GetUserLoginFromTfsIdentity(SyncProfile profile, TfsUserIdentity tfsUserIdentity, List<string> backupValue = null)
        {
            // For a null identity, the first backup value is returned. If the list is null or
            // empty, null is returned, because the lifted comparison of a null Count with 0 is
            // false.
            if (tfsUserIdentity == null)
            {
                return backupValue?.Count > 0 ? backupValue[0] : null;
            }
            // With the directory option, the login is read from the cache by collection name.
            // Without it, the identity's UniqueName is passed through withoutDomain.
            if (profile.UseCustomAdUserProperty)
            {
                string loginName = Cache.LoadLoginNameFromIdentity(profile.TfsCollection, tfsUserIdentity);
                return loginName ?? (backupValue?.Count > 0 ? backupValue[0] : null);
            }
            return TfsIdentityCasterCache.withoutDomain(tfsUserIdentity.UniqueName);
        }
        #endregion GetUserLoginFromTfsIdentity


        #region GetUserDisplayNameFromTfsIdentity

        /// <summary>
        /// Returns the user display name to synchronize to Jira, depending on profile for domain specific scenarios etc.
        /// </summary>
        public string GetUserDisplayNameFromTfsIdentity(TfsUserIdentity tfsUserIdentity)
        {
            // Returns an empty string rather than null for a missing identity, unlike the login
            // method above.
            if (tfsUserIdentity == null)
            {
                return string.Empty;
            }
            return tfsUserIdentity.DisplayName;
        }
        #endregion GetUserDisplayNameFromTfsIdentity


        #region GetTfsUserIdentityFromLoginName

        /// <summary>
        /// Returns the TFS identity matching the first of the given login names, or null if none is found.
        /// </summary>
        public TfsUserIdentity GetTfsUserIdentityFromLoginName(SyncProfile profile, ITfsUsersSynchronizationSource tfsUserSource, List<string> login)
        {
            Guid? tfsInstanceId = GetInstanceId(profile);
            // Every call first builds a project collection source to get the instance id. A null
            // id is treated like an empty login list.
            if (!tfsInstanceId.HasValue || login == null || login.Count == 0)
            {
                Log.Debug("GetTfsUserIdentityFromLoginName: Login name is empty, returning null");
                return null;
            }

            // Only the first login name is looked up; further entries in the list are ignored
            // here.
            TfsUserIdentity result = Cache.GetOrLoadFromLoginName(tfsInstanceId.Value.ToString(), login[0], () => LoadTfsIdentityFromLoginName(profile, tfsUserSource, login[0]));
            if (result == null)
            {
                Log.Debug($"GetTfsUserIdentityFromLoginName: TFS identity for login name {login[0]} not found");
            }
            return result;
        }


        /// <summary>
        /// Returns the TFS identity matching the given display name, or null if none is found.
        /// </summary>
        public TfsUserIdentity GetTfsUserIdentityFromDisplayName(SyncProfile profile, ITfsUsersSynchronizationSource tfsUserSource, object tfsValue)
        {
            Guid? tfsInstanceId = GetInstanceId(profile);
            // A value whose ToString is empty counts as missing, just like null.
            if (!tfsInstanceId.HasValue || tfsValue == null || string.IsNullOrEmpty(tfsValue.ToString()))
            {
                Log.Debug($"GetTfsUserIdentityFromDisplayName: TFS InstanceId or Display name is empty, returning null");
                return null;
            }
            try
            {
                IdentityRef identity = tfsValue as IdentityRef;
                // An IdentityRef is keyed as display name plus unique name in angle brackets, e.g.
                // Dev One and CORP\dev1 give "Dev One <CORP\dev1>". Any other value is keyed by
                // its ToString.
                string tfsDisplayName = identity != null ? $"{identity.DisplayName} <{identity.UniqueName}>" : tfsValue.ToString();
                // Two delegates are passed. The first loads the identity by display name from the
                // user source; the second derives the login name for the identity that was found.
                TfsUserIdentity result = Cache.GetOrLoadFromDisplayName(
                    tfsInstanceId.Value.ToString(),
                    tfsDisplayName,
                    () => tfsUserSource.LoadTfsIdentityFromDisplayName(tfsDisplayName),
                    tfsUserIdentity => LoadLoginNameFromTfsIdentity(profile, tfsUserIdentity)
                );
                if (result == null)
                {
                    Log.Debug($"GetTfsUserIdentityFromDisplayName: TFS identity for display name {tfsValue} not found");
                }
                return result;
            }
            catch (MultipleResultException ex)
            {
                // On several matches, the lookup is retried as a login lookup over all unique
                // identifiers. Since only the first list entry is used, the first match wins. With
                // the directory option, that retry resolves it through Active Directory.
                string allMatches = string.Join(", ", ex.AllUniqueIdentifiers);
                Log.Warn($"{tfsValue} matched multiple identities: {allMatches}. Using the first one");
                return GetTfsUserIdentityFromLoginName(profile, tfsUserSource, new List<string>(ex.AllUniqueIdentifiers));
            }
        }


        /// <summary>
        /// Without the directory option, the login is handed straight to the user source. With it,
        /// the login is found in the directory by the configured identity type and replaced by the
        /// user's sAMAccountName. An unknown user returns null, and so does one whose Enabled flag
        /// is false or unset.
        /// </summary>
        private TfsUserIdentity LoadTfsIdentityFromLoginName(SyncProfile profile, ITfsUsersSynchronizationSource tfsUserSource, string login)
        {
            string loginName = login;
            if (profile.UseCustomAdUserProperty)
            {
                // Both the context and the principal are disposed when the block ends, including
                // on the early returns.
                using (PrincipalContext directory = openDomain(profile))
                using (UserPrincipal user = UserPrincipal.FindByIdentity(directory, getIdentityType(profile.CustomAdIdentityType), login))
                {
                    if (user == null)
                    {
                        Log.Warn($"Unable to find user principal matching login name={login} in Active Directory {profile.CustomAdHost}");
                        return null;
                    }
                    if (!user.Enabled.HasValue || !user.Enabled.Value)
                    {
                        Log.Debug($"User {user.SamAccountName} is disabled, not attempting the mapping");
                        return null;
                    }
                    loginName = user.SamAccountName;
                }
            }
            return tfsUserSource.LoadTfsIdentityFromAccountName(loginName);
        }


        /// <summary>
        /// Returns the TFS identity matching the first of the given e-mail addresses, or null if none is found.
        /// </summary>
        public TfsUserIdentity GetTfsUserIdentityFromEmailAddress(SyncProfile profile, ITfsUsersSynchronizationSource tfsUserSource, List<string> emailAddresses)
        {
            Guid? tfsInstanceId = GetInstanceId(profile);
            if (!tfsInstanceId.HasValue || emailAddresses == null || emailAddresses.Count == 0)
            {
                Log.Debug("GetTfsUserIdentityFromEmailAddress: TFS InstanceId or Email address is empty, returning null");
                return null;
            }

            TfsUserIdentity result = Cache.GetOrLoadFromEmailAddress(tfsInstanceId.Value.ToString(), emailAddresses[0], () => tfsUserSource.LoadTfsIdentityFromEmail(emailAddresses[0]));
            if (result == null)
            {
                Log.Debug($"GetTfsUserIdentityFromEmailAddress: TFS identity for email address {emailAddresses[0]} not found");
            }
            return result;
        }
        #endregion GetTfsUserIdentityFromLoginName


        #region GetLoginNameFromTfsIdentity

        /// <summary>
        /// Without the directory option, UniqueName is returned unchanged. With it, the principal
        /// is looked up by UniqueName and the attribute named by CustomAdIdentityType is returned
        /// as a string. It returns null when the user, userAccountControl or that attribute is
        /// missing, or when the account is disabled.
        /// </summary>
        private string LoadLoginNameFromTfsIdentity(SyncProfile profile, TfsUserIdentity tfsUserIdentity)
        {
            if (!profile.UseCustomAdUserProperty)
            {
                return tfsUserIdentity.UniqueName;
            }

            using (PrincipalContext directory = openDomain(profile))
            using (UserPrincipal user = UserPrincipal.FindByIdentity(directory, tfsUserIdentity.UniqueName))
            {
                if (user == null)
                {
                    Log.Warn($"Unable to find user principal matching UniqueName={tfsUserIdentity.UniqueName} in Active Directory {profile.CustomAdHost}");
                    return null;
                }

                // The Active Directory attributes are read from the underlying DirectoryEntry. A
                // principal backed by anything else stops the mapping with an exception rather
                // than a null.
                using (DirectoryEntry ldapUser = user.GetUnderlyingObject() as DirectoryEntry)
                {
                    if (ldapUser == null)
                    {
                        string message = $"Principal {user.SamAccountName} is not an Active Directory entry";
                        Log.Warn(message);
#pragma warning disable S112 // General or reserved exceptions should never be thrown
                        throw new Exception(message);
#pragma warning restore S112 // General or reserved exceptions should never be thrown
                    }

                    var userAccountControlValue = ldapUser.Properties["userAccountControl"].Value;
                    if (userAccountControlValue == null)
                    {
                        Log.Warn($"Unable to read 'userAccountControl' attribute of user object of {user.SamAccountName}");
                        return null;
                    }
                    int userAccountControl = (int)userAccountControlValue;
                    // Bit 0x2 of userAccountControl is the account-disabled flag. For example, 514
                    // (512 | 2) is disabled and 512 is enabled.
                    if (Convert.ToBoolean(userAccountControl & 2))
                    {
                        Log.Debug($"User {user.SamAccountName} is disabled (userAccountControl=0x{userAccountControl:X}), not attempting the mapping");
                        return null;
                    }

                    var loginNameAttributeValue = ldapUser.Properties[profile.CustomAdIdentityType].Value;
                    if (loginNameAttributeValue == null)
                    {
                        Log.Debug($"Unable to find attribute {profile.CustomAdIdentityType} for the principal {user.SamAccountName}");
                    }
                    return loginNameAttributeValue?.ToString();
                }
            }
        }

        /// <summary>
        /// Only these two exact, case-sensitive names are supported. Any other value, including
        /// null, falls through to the ArgumentException.
        /// </summary>
        public IdentityType getIdentityType(string typeName)
        {
            switch (typeName)
            {
                case "sAMAccountName":
                    return IdentityType.SamAccountName;
                case "userPrincipalName":
                    return IdentityType.UserPrincipalName;
            }
            throw new ArgumentException($"Unsupported identity type: {typeName}");
        }

        /// <summary>
        /// Credentials are validated only when a login is configured. The caller owns the returned
        /// context and disposes it through its using block.
        /// </summary>
        public PrincipalContext openDomain(SyncProfile profile)
        {
            PrincipalContext domain = new PrincipalContext(ContextType.Domain, profile.CustomAdHost, profile.CustomAdLogin, profile.CustomAdPassword);
            if (profile.CustomAdLogin != null && !domain.ValidateCredentials(profile.CustomAdLogin, profile.CustomAdPassword))
            {
                throw new ArgumentException("Invalid user credentials");
            }
            return domain;
        }
        #endregion GetLoginNameFromTfsIdentity

        #region Utility methods

        /// <summary>
        /// New credentials and a new project collection source are built on every call. A null id
        /// makes the public lookup methods return null.
        /// </summary>
        private Guid? GetInstanceId(SyncProfile syncProfile)
        {
            TfsCredentials credentials = new TfsCredentials(syncProfile.HostedTfs, syncProfile.TfsUrl, syncProfile.TfsUser, syncProfile.TfsDomain, syncProfile.TfsPassword, syncProfile.TfsCollection);
            var projectCollectionSource = tfsProjectCollectionSourceFactory.CreateProjectCollectionSource(credentials);
            return projectCollectionSource.GetProjectCollectionInstanceId();
        }
        #endregion Utility methods
    }
}
