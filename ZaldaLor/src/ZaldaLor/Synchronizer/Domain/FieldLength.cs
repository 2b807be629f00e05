namespace ZaldaLor.Synchronizer.Domain
{
    /// <summary>
    /// Maximum stored lengths; ciphered passwords allow 800 because ciphering lengthens the
    /// 500-character plain value.
    /// </summary>
    public class FieldLength
    {
        // Issue key database length
        public const int IssueKey = 256;
        // Item id length.
        public const int WorkItemId = 500;
        // JIRA custom field length
        public const int JiraField = 255;
        // JIRA project key lenght
        public const int JiraProjectKey = 256;
        // JIRA project length.
        public const int JiraProject = 500;
        // TFS field length
        public const int TfsField = 500;
        // JIRA issue type length
        public const int JiraType = 500;
        // TFS work item type length
        public const int TfsType = 500;
        // ProfileName length
        public const int ProfileName = 500;
        // URL length
        public const int Url = 2000;
        // TFS user length
        public const int TfsUser = 256;
        // TFS user's domain length
        public const int TfsDomain = 500;
        // TFS password length
        public const int TfsPassword = 500;
        //Ciphered TFS password length
        public const int CipheredTfsPassword = 800;
        // TFS link type length
        public const int TfsLinkType = 500;
        // JIRA user length
        public const int JiraUser = 256;
        // JIRA password length
        public const int JiraPassword = 500;
        //Ciphered Jira password length
        public const int CipheredJiraPassword = 800;
        // TFS checkin author length
        public const int TfsCheckinAuthor = 500;
        // TFS project collection length
        public const int TfsProject = 500;
        // TFS collection
        public const int TfsCollection = 500;
        // Error summary length
        public const int ErrorSummary = 500;
        // Error details length
        public const int ErrorDetails = 4000;
        // SHA1 native length for TFS items
        public const int SHA1 = 40;
        // JIRA version
        public const int JiraVersion = 40;
        // Tfs version
        public const int TfsVersion = 40;
        // SMTP Configuration Name.
        public const int SMTP_CONFIGURATION_NAME = 500;
        // E-mail address.
        public const int EMAIL_ADDRESS = 250;
        // User name.
        public const int USERNAME = 250;
        // Password.
        public const int PASSWORD = 500;
        // Ciphered Password
        public const int CIPHERED_PASSWORD = 800;
        // Notifications Errors level.
        public const int NOTIFICATIONS_ERRORS_LEVEL = 50;
        // SMTP Host Name.
        public const int SMTP_HOST_NAME = 250;
        // SMTP Subject Prefix.
        public const int SMTP_SUBJECT_PREFIX = 250;
        // Logging event grouping string.
        public const int LOGGING_EVENT_GROUPING_STRING = 800;
        // Logging event message.
        public const int LOGGING_EVENT_MESSAGE = 4000;
		// Jira Account Id
		public const int JIRA_ACCOUNT_ID = 200;
        // JIRA User display name
        public const int JIRA_USER_DISPLAY_NAME = 500;
        // TFS User display name
        public const int TFS_USER_DISPLAY_NAME = 500;
    }
}
