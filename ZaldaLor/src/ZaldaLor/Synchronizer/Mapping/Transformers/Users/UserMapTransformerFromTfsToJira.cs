/*
 * Converts a TFS user value into a Jira user JSON object with a single attribute, holding the
 * mapped Jira account id on Jira Cloud or the Jira username otherwise. The input is either an
 * IdentityRef or any value whose ToString gives a display name. Empty input and unmapped users
 * fall back to the configuration default. A found Cloud mapping without an account id throws. The
 * chosen id then passes through the base special-value handling, where an empty or "-empty-" id
 * yields an object whose attribute is null.
 */
using LanguageExt;
using Microsoft.VisualStudio.Services.WebApi;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Tfs4jira2.Utils;
using System.Text.RegularExpressions;

namespace ZaldaLor.Synchronizer.Mapping.Transformers.Users {
    public class UserMapTransformerFromTfsToJira : UserMapTransformerBase<object, JToken> {
        internal const string MIGRATION_ERROR = "Migration error for tfs user {0}, please reconfigure user mapping. For more details visit: " +
                                                "https://vendor-docs.example/t4j/doc/gdpr-changes-in-jira-cloud";

        public UserMapTransformerFromTfsToJira(SynchronizationProfile syncProfile, JiraFieldMeta jiraFieldMeta) : base(syncProfile, jiraFieldMeta) {
        }

        internal UserMapTransformerFromTfsToJira(SynchronizationProfile syncProfile, JiraFieldMeta jiraFieldMeta, UserMappingRepository userMappingRepository, UserMappingsConfiguration userMappingsConfiguration) : base(syncProfile, jiraFieldMeta, userMappingRepository, userMappingsConfiguration) {
        }

        public override JToken Transform(object tfsValue){
            var jiraUser = TransformTfsUserToJiraUser(tfsValue);
            return IsSpecialValue(jiraUser) ? ProcessSpecialValue(jiraUser, tfsValue) : CreateUserJToken(jiraUser);
        }

        protected override JToken PrepareEmptyUser(){
            return new JObject {
                    [JiraFieldMeta.CompoundValueAttributeName] = null
            };
        }

        private string TransformTfsUserToJiraUser(object tfsValue){
            return IsEmptyUser(tfsValue) ? FindDefaultUserInConfig() : FindUserInMappingConfiguration(tfsValue);
        }

        private bool IsEmptyUser(object tfsUser){
            return tfsUser == null || string.IsNullOrEmpty(tfsUser.ToString());
        }

        private string FindUserInMappingConfiguration(object tfsValue){
            // Evaluated up front and used at the end as the fallback when no mapping is found.
            var defaultUserInConfig = FindDefaultUserInConfig();
            Option<UserMapping> foundUserMapping;
            if (tfsValue is IdentityRef identityRef && IsAzureCloudUserObject(identityRef)){
                // IdentityRef values are first matched as "DisplayName <UniqueName>"; when that
                // finds nothing, the bare display name is tried.
                foundUserMapping = UserMappingRepository.GetByTfsDisplayName(UserMappingsConfiguration.Id, identityRef.DisplayName + " <" + identityRef.UniqueName + ">");
                if (IsUserStoredInMappingWithoutUniqueName(foundUserMapping)){
                    foundUserMapping = UserMappingRepository.GetByTfsDisplayName(UserMappingsConfiguration.Id, identityRef.DisplayName);
                }
            } else{
                foundUserMapping = UserMappingRepository.GetByTfsDisplayName(UserMappingsConfiguration.Id, tfsValue.ToString());
                if (foundUserMapping == (UserMapping)null){
                    // Second attempt with a trailing domain suffix removed, for string values that
                    // carry one.
                    var tfsUser = RemoveSuffixForCustomTfsIdentityField(tfsValue);
                    foundUserMapping = UserMappingRepository.GetByTfsDisplayName(UserMappingsConfiguration.Id, tfsUser.ToString());
                }
            }

            // Runs before the id is chosen, so a Cloud mapping lacking JiraAccountId fails the
            // transform instead of yielding an empty id.
            foundUserMapping.IfSome(userMapping => AssertAccountIdExistsForCloudUser(userMapping));

            return foundUserMapping.Some(um => IsJiraCloud ? um.JiraAccountId : um.JiraUsername).None(defaultUserInConfig);
        }

        private object RemoveSuffixForCustomTfsIdentityField(object tfsValue){
            if (tfsValue is IdentityRef || tfsValue.ToString().IsNullOrEmpty()){
                return tfsValue;
            }
            Regex pattern = new Regex(@" <[^\\\>]{1,}?\\[^\\\>]{1,}?>$");
            return pattern.Replace(tfsValue.ToString(), string.Empty);
        }

        private void AssertAccountIdExistsForCloudUser(UserMapping userMapping){
            if (IsJiraCloud && string.IsNullOrEmpty(userMapping.JiraAccountId)){
                throw new MappingException(string.Format(MIGRATION_ERROR, userMapping.TfsUserDisplayName));
            }
        }

        private string FindDefaultUserInConfig(){
            return IsJiraCloud ? UserMappingsConfiguration.DefaultJiraAccountId : UserMappingsConfiguration.DefaultJiraUsername;
        }

        private JToken CreateUserJToken(string userAsString){
            return new JObject {
                    [JiraFieldMeta.CompoundValueAttributeName] = userAsString
            };
        }

        private JToken ProcessSpecialValue(string userAsStringValue, object tfsValue){
            // Builds the source user text for the error message in the same "DisplayName
            // <UniqueName>" form used for lookup. Transform's call with an object argument binds
            // to this overload.
            var sourceUser = tfsValue is IdentityRef ? ((IdentityRef)tfsValue).DisplayName + " <" + ((IdentityRef)tfsValue).UniqueName + ">" : tfsValue?.ToString();
            return base.ProcessSpecialValue(userAsStringValue, sourceUser);
        }
        private static bool IsUserStoredInMappingWithoutUniqueName(Option<UserMapping> foundUserMapping) =>
            foundUserMapping.IsNone;

        private static bool IsAzureCloudUserObject(IdentityRef identityRef) =>
            identityRef != null;
    }
}
