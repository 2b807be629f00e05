/*
 * Key names for settings read through IConfigService. PerformanceTrackingViaETW and
 * httpRequestTimeout match the literals that HttpClientFactory passes, so renaming one of them
 * here means changing that code as well.
 */
namespace ZaldaLor.Synchronizer.Services
{
    public static class ConfigSettingNames
    {
        public const string PROFILE_REST_API_JWT_EXPIRATION_TIMESPAN = "profileRestApiJwtExpirationTimeSpan";
        public const string MAX_NUMBER_OF_USERS_TO_FETCH_FROM_JIRA = "maxNumberOfUsersToFetchFromJira";
        public const string MAX_NUMBER_OF_USER_PAGES_TO_FETCH_FROM_AZURE = "maxNumberOfUserPagesToFetchFromAzure";
        public const string PERFORMANCE_TRACKING_VIA_ETW = "PerformanceTrackingViaETW";
        public const string HTTP_REQUEST_TIMEOUT = "httpRequestTimeout";
        public const string PROJECT_COLLECTION_GROUP_NAME = "projectCollectionGroupName";
    }
}
