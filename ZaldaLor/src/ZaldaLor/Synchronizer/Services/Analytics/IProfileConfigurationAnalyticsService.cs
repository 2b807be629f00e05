/*
 * Declares the analytics events for profile configuration. They cover wizard start, per-step
 * timing and finish, manual profile creation or editing, and changes to field mappings, link
 * mappings and hierarchy options.
 */
using System;
using log4net;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Services.Analytics
{
    public interface IProfileConfigurationAnalyticsService
    {
        void WizardStarted();

        /// <summary>
        /// Each wizard step reports its own identifier and elapsed time, separately from the start
        /// and finish events.
        /// </summary>
        void StepFinished(string stepId, TimeSpan duration);

        void WizardFinished();

        void ManualProfileCreate();

        void ManualProfileEdit();

        void FieldsMapped(string fieldsPair);

        void FieldsUnmapped(string fieldsPair);

        void LinksMapped();

        void LinksUnmapped();

        void LinksViewed();

        void HierarchyUsageSwitched(bool isEnabled);

        void HierarchyJiraLinkSelected(string jiraLinkTypeLabel);

        void HierarchyEpicLinksUsageSwitched(bool isEnabled);

        void HierarchyJiraLinkIsInvertedSwitched(bool jiraLinkIsInverted);
    }
}
