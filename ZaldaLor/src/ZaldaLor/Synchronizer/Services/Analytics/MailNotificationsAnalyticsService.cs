/*
 * Sends analytics events about mail notification settings under the profile configuration
 * category. Each action text is built from "Mail notifications", a sub-area (SMTP configuration,
 * Send test mail or Logging Events) and an outcome, joined with " : ".
 */
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Services.Analytics
{
    public class MailNotificationsAnalyticsService
    {
        private readonly IGoogleAnalyticsClient analyticsClient;
        private const string MAIL_NOTIFICATIONS_PREFIX = "Mail notifications";
        private const string SMTP_CONFIGURATION_PREFIX = "SMTP configuration";
        private const string SEND_TEST_MAIL_PREFIX = "Send test mail";
        private const string LOGGING_EVENTS_PREFIX = "Logging Events";

        public MailNotificationsAnalyticsService(IGoogleAnalyticsClient analyticsClient)
        {
            this.analyticsClient = analyticsClient;
        }

        /// <summary>
        /// isNew picks Saved or Updated and isEnabled picks Enabled or Disabled. For example, true
        /// and false send "Mail notifications : SMTP configuration : Saved : Disabled".
        /// </summary>
        public void SmtpConfigurationSaved(bool isNew, bool isEnabled)
        {
            analyticsClient.SendEvent(
                AnalyticsEventCategory.ProfileConfiguration,
                $"{MAIL_NOTIFICATIONS_PREFIX} : {SMTP_CONFIGURATION_PREFIX} : {(isNew ? "Saved" : "Updated")} : {(isEnabled ? "Enabled" : "Disabled")}");
        }

        public void SmtpConfigurationDeleted()
        {
            analyticsClient.SendEvent(
                AnalyticsEventCategory.ProfileConfiguration,
                $"{MAIL_NOTIFICATIONS_PREFIX} : {SMTP_CONFIGURATION_PREFIX} : Deleted");
        }

        /// <summary>
        /// The test-mail success and failure events share the Send test mail sub-area and differ
        /// only in the final word.
        /// </summary>
        public void SmtpConfigurationTestSuccess()
        {
            analyticsClient.SendEvent(
                AnalyticsEventCategory.ProfileConfiguration,
                $"{MAIL_NOTIFICATIONS_PREFIX} : {SEND_TEST_MAIL_PREFIX} : Success");
        }

        public void SmtpConfigurationTestFailed()
        {
            analyticsClient.SendEvent(
                AnalyticsEventCategory.ProfileConfiguration,
                $"{MAIL_NOTIFICATIONS_PREFIX} : {SEND_TEST_MAIL_PREFIX} : Failed");
        }

        /// <summary>
        /// One removal and several removals are sent as two separate fixed actions rather than with
        /// a count.
        /// </summary>
        public void LoggingEventsRemovedOne()
        {
            analyticsClient.SendEvent(
                AnalyticsEventCategory.ProfileConfiguration,
                $"{MAIL_NOTIFICATIONS_PREFIX} : {LOGGING_EVENTS_PREFIX} : Removed one");
        }

        public void LoggingEventsRemovedMany()
        {
            analyticsClient.SendEvent(
                AnalyticsEventCategory.ProfileConfiguration,
                $"{MAIL_NOTIFICATIONS_PREFIX} : {LOGGING_EVENTS_PREFIX} : Removed many");
        }
    }
}
