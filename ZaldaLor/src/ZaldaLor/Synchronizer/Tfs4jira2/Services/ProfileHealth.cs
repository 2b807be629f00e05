/*
 * Combines the Jira and TFS health checks for one profile into a single list, with the Jira groups
 * placed ahead of the TFS groups.
 */
using System;
using System.Collections.Generic;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Tfs4jira2.Models;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services
{
    public class ProfileHealth
    {
        private readonly JiraHealth jiraHealth;
        private readonly TfsHealth tfsHealth;

        /// <summary>
        /// Both checkers are required; passing null for either one throws at construction.
        /// </summary>
        public ProfileHealth(JiraHealth jiraHealth, TfsHealth tfsHealth)
        {
            this.jiraHealth = jiraHealth ?? throw new ArgumentNullException(nameof(jiraHealth));
            this.tfsHealth = tfsHealth ?? throw new ArgumentNullException(nameof(tfsHealth));
        }

        /// <summary>
        /// The TFS checks run whatever the Jira groups contain, so a failed Jira connection still
        /// yields TFS results. Only the TFS check receives tfsCredentials.
        /// </summary>
        public List<HealthCheckResultGroup> Check(SynchronizationProfile synchronizationProfile, TfsCredentials tfsCredentials)
        {
            var checkResultGroups = new List<HealthCheckResultGroup>();

            checkResultGroups.AddRange(jiraHealth.Check(synchronizationProfile));
            var collection = tfsHealth.Check(synchronizationProfile, tfsCredentials);
            checkResultGroups.AddRange(collection);
            return checkResultGroups;
        }
    }
}
