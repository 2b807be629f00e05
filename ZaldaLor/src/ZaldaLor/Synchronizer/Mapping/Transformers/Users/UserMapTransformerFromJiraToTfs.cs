/*
 * Converts a Jira user field value into a TFS user display name through the profile's user
 * mappings. An empty Jira value, or one with no mapping, resolves to the configuration's default
 * TFS display name, or to an empty string when that is unset. The result then goes through the
 * base special-value handling: an empty result or "-empty-" becomes an empty string, and "-error-"
 * throws.
 */
using LanguageExt;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Mapping.Transformers.Users {
    public class UserMapTransformerFromJiraToTfs : UserMapTransformerBase<JiraValue, string> {
        public UserMapTransformerFromJiraToTfs(SynchronizationProfile syncProfile, JiraFieldMeta jiraFieldMeta) : base(syncProfile, jiraFieldMeta) {
        }

        internal UserMapTransformerFromJiraToTfs(SynchronizationProfile syncProfile, JiraFieldMeta jiraFieldMeta, UserMappingRepository userMappingRepository, UserMappingsConfiguration userMappingsConfiguration) : base(syncProfile, jiraFieldMeta, userMappingRepository, userMappingsConfiguration) {
        }

        public override string Transform(JiraValue jiraUserValue){
            var tfsUser = TransformJiraUserToTfsUser(jiraUserValue);
            // The Jira value's ToString text is the user named in the raised error, for example
            // when the default is "-error-" and the user is unmapped.
            return IsSpecialValue(tfsUser) ? ProcessSpecialValue(tfsUser, jiraUserValue.ToString()) : tfsUser;
        }

        protected override string PrepareEmptyUser(){
            return string.Empty;
        }

        private string TransformJiraUserToTfsUser(JiraValue jiraUserValue){
            return IsEmptyUser(jiraUserValue.Value) ? FindDefaultUser() : FindUserInMappingConfiguration(jiraUserValue);
        }

        private static bool IsEmptyUser(JToken userToken){
            return string.IsNullOrEmpty(userToken.ToString());
        }

        private string FindUserInMappingConfiguration(JiraValue jiraUserValue){
            // Reads the attribute named by CompoundValueAttributeName from the Jira value; the id
            // is then matched as an account id on Jira Cloud and as a username otherwise.
            var jiraUserId = jiraUserValue.Value[JiraFieldMeta.CompoundValueAttributeName].Value<string>();
            var foundUserMapping = FindUserMappingForJiraUser(jiraUserId);
            return foundUserMapping.Some(userMap => userMap.TfsUserDisplayName).None(FindDefaultUser);
        }

        private Option<UserMapping> FindUserMappingForJiraUser(string jiraUserId) {
            return IsJiraCloud ? UserMappingRepository.GetByJiraAccountId(UserMappingsConfiguration.Id, jiraUserId) :
                    UserMappingRepository.GetByJiraUsername(UserMappingsConfiguration.Id, jiraUserId);
        }

        private string FindDefaultUser(){
            // A null default becomes an empty string, which IsSpecialValue treats as empty.
            return UserMappingsConfiguration.DefaultTfsUserDisplayName ?? string.Empty;
        }
    }
}
