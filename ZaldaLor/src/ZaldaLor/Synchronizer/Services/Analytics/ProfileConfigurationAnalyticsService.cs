/*
 * Reports profile setup activity to the analytics client, all under the profile configuration
 * category. It covers wizard start, steps and finish, manual create and edit, field and link
 * mapping, and hierarchy options. Each public method sends one event whose action text is a fixed
 * phrase, sometimes followed by a caller-supplied value or an on/off word. Only StepFinished sends
 * a second, timing event.
 */
using System;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Helpers;

namespace ZaldaLor.Synchronizer.Services.Analytics
{
    public class ProfileConfigurationAnalyticsService : IProfileConfigurationAnalyticsService
    {
        private readonly IGoogleAnalyticsClient analyticsClient;

        private const string EventActionPrefixStarted = "profile wizard started";
        private const string EventActionPrefixStep = "profile wizard step";
        private const string EventActionPrefixFinished = "profile wizard finished";
        private const string EventActionPrefixManualProfileCreate = "manual profile configuration : create";
        private const string EventActionPrefixManualProfileEdit = "manual profile configuration : edit";
        private const string EventActionPrefixMapping = "mapping";

        public ProfileConfigurationAnalyticsService(IGoogleAnalyticsClient analyticsClient)
        {
            this.analyticsClient = analyticsClient ?? throw new ArgumentNullException(nameof(analyticsClient));
        }

        public void WizardStarted()
        {
            analyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, $"{EventActionPrefixStarted}");
        }

        /// <summary>
        /// Sends the same "profile wizard step : {stepId}" action twice: once as a plain event and
        /// once as a timing event carrying how long the step took.
        /// </summary>
        public void StepFinished(string stepId, TimeSpan duration)
        {
            analyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, $"{EventActionPrefixStep} : {stepId}");
            analyticsClient.SendTimingEvent(AnalyticsEventCategory.ProfileConfiguration, $"{EventActionPrefixStep} : {stepId}", duration);
        }

        public void WizardFinished()
        {
            analyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, $"{EventActionPrefixFinished}");
        }

        public void ManualProfileCreate()
        {
            analyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration,
                $"{EventActionPrefixManualProfileCreate}");
        }

        public void ManualProfileEdit()
        {
            analyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration,
                $"{EventActionPrefixManualProfileEdit}");
        }

        /// <summary>
        /// The action ends with a space after the pair, e.g. "mapping : fields mapped : A-B ".
        /// </summary>
        public void FieldsMapped(string fieldsPair)
        {
            analyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration,
                "mapping : fields mapped : " + fieldsPair + " ");
        }

        public void FieldsUnmapped(string fieldsPair)
        {
            analyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration,
                "mapping : fields unmapped : " + fieldsPair + " ");
        }

        public void LinksMapped()
        {
            analyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, "mapping : links mapped");
        }

        public void LinksUnmapped()
        {
            analyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, "mapping : links unmapped");
        }

        public void LinksViewed()
        {
            analyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, "mapping : links viewed");
        }

        public void HierarchyUsageSwitched(bool isEnabled)
        {
            analyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, "mapping : hierarchy : " + (isEnabled ? "enabled" : "disabled"));
        }

        public void HierarchyJiraLinkSelected(string jiraLinkTypeLabel)
        {
            // A null or empty label reports an unselection. Otherwise the label is appended,
            // giving "mapping : hierarchy : Jira link selected : Epic".
            var action = string.IsNullOrEmpty(jiraLinkTypeLabel) ? "unselected" : "selected : " + jiraLinkTypeLabel;

            analyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, "mapping : hierarchy : Jira link " + action);
        }

        public void HierarchyEpicLinksUsageSwitched(bool isEnabled)
        {
            analyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, "mapping : hierarchy : epic links : " + (isEnabled ? "enabled" : "disabled"));
        }

        public void HierarchyJiraLinkIsInvertedSwitched(bool jiraLinkIsInverted)
        {
            // Interpolating the bool yields "True" or "False", unlike the other switches, which
            // send "enabled" or "disabled".
            analyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, $"{EventActionPrefixMapping} : hierarchy : Jira link inverted : {jiraLinkIsInverted}");
        }
    }
}
