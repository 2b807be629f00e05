/*
 * Shared base for user-value transformers in both directions: it loads the profile's user mapping
 * configuration and decides what happens when a transformed user comes out empty or as a special
 * value. Subclasses test their result with IsSpecialValue. When that is true they pass the result
 * to ProcessSpecialValue, which either asks the subclass for its empty form through
 * PrepareEmptyUser or throws a MappingException.
 */
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using System.Linq;

namespace ZaldaLor.Synchronizer.Mapping.Transformers.Users {
    public abstract class UserMapTransformerBase<S, V> {
        internal const string MISSING_MAPPING_ERROR = "Missing user mapping configuration for profile!";
        /// <summary>
        /// {0} receives the source user text passed to ProcessSpecialValue.
        /// </summary>
        internal const string DEFAULT_VALUE_RAISE_ERROR = "Could not find mapping for user {0}.\n Default value is set to Raise Error. You might add mapping for that user or change default to other value.";

        private readonly string[] acceptedSpecialValues = { "-empty-", "-error-" };
        protected readonly bool IsJiraCloud;
        protected readonly JiraFieldMeta JiraFieldMeta;
        protected readonly UserMappingRepository UserMappingRepository;
        protected readonly UserMappingsConfiguration UserMappingsConfiguration;

        protected UserMapTransformerBase(SynchronizationProfile syncProfile, JiraFieldMeta jiraFieldMeta){
            // A profile without a mapping configuration id cannot be transformed, so construction
            // fails with MappingException.
            if (!syncProfile.UserMappingsConfigurationId.HasValue){
                throw new MappingException(MISSING_MAPPING_ERROR);
            }

            IsJiraCloud = syncProfile.JiraIsCloud;
            JiraFieldMeta = jiraFieldMeta;
            UserMappingRepository = new UserMappingRepository();
            UserMappingsConfiguration = new UserMappingsConfigurationRepository().GetById(syncProfile.UserMappingsConfigurationId.Value);
        }

        /// <summary>
        /// Takes the repository and configuration directly and skips the configuration-id check.
        /// </summary>
        protected UserMapTransformerBase(SynchronizationProfile syncProfile, JiraFieldMeta jiraFieldMeta, UserMappingRepository userMappingRepository,
            UserMappingsConfiguration userMappingsConfiguration){
            IsJiraCloud = syncProfile.JiraIsCloud;
            JiraFieldMeta = jiraFieldMeta;
            UserMappingRepository = userMappingRepository;
            UserMappingsConfiguration = userMappingsConfiguration;
        }

        public abstract V Transform(S sourceValue);

        protected V ProcessSpecialValue(string userAsStringValue, string sourceUser){
            if (string.IsNullOrEmpty(userAsStringValue) || "-empty-".Equals(userAsStringValue)){
                return PrepareEmptyUser();
            }

            // Any special value other than "-empty-" or an empty result raises an error
            // rather than writing a value.
            throw new MappingException(string.Format(DEFAULT_VALUE_RAISE_ERROR, sourceUser));
        }

        protected abstract V PrepareEmptyUser();

        protected bool IsSpecialValue(string userAsStringValue){
            // True for null, empty, "-empty-" and "-error-"; any other text is treated as a real
            // user id.
            return string.IsNullOrEmpty(userAsStringValue) || acceptedSpecialValues.Contains(userAsStringValue);
        }
    }
}
