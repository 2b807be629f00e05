/*
 * Decides whether a synchronization run should be skipped because the profile has no usable
 * filters. Each check does nothing unless the skipSynchronizationWithoutFilters setting is true
 * (default false). When the profile has a SynchronizationQueryFilter, only its enabled flags and
 * JQL or WIQL text decide. Otherwise the older SynchronizationFilters list is checked for Jira or
 * TFS entries. The initial checks look at one side; the periodic check looks at each side its
 * SyncDirection enables.
 */
using System;
using System.Linq;
using log4net;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Utils
{
    public class SynchronizationWithoutFiltersGuard
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SynchronizationWithoutFiltersGuard));
        
        private readonly IConfigService configService;
        
        public SynchronizationWithoutFiltersGuard(IConfigService configService)
        {
            // A null config service is rejected at construction, so the checks can call it without
            // guarding.
            this.configService = configService ?? throw new ArgumentNullException(nameof(configService));
        }
        
        public bool ShouldInitialSynchronizationFromJiraBeStopped(SyncProfile syncProfile)
        {
            var isGuardEnabled = configService.Get("skipSynchronizationWithoutFilters", false);
            
            if (!isGuardEnabled)
            {
                return false;
            }
            
            var syncQueryFilter = syncProfile.SynchronizationQueryFilter;
            var oldFilters = syncProfile.SynchronizationFilters;
            
            // A present query filter takes precedence, and the old filter list is not consulted in
            // this branch.
            if (syncQueryFilter != null)
            {
                if (!syncQueryFilter.JiraFilteringEnabled)
                {
                    Log.Info("JQL filters are disabled. Skipping initial synchronization from Jira");
                    return true;
                }

                // Whitespace-only JQL counts as empty: "  " stops the initial sync just as a
                // disabled filter does.
                if (string.IsNullOrWhiteSpace(syncQueryFilter.JqlFilterText))
                {
                    Log.Info("JQL filters are enabled but are empty. Skipping initial synchronization from Jira");
                    return true;
                }

                return false;
            }
            
            // SynchronizationFilters is used without a null check, so it must be non-null whenever
            // no query filter exists.
            if (oldFilters.Count == 0)
            {
                Log.Info("Old filters are not defined. Skipping initial synchronization from Jira");
                return true;
            }
            
            // Stops when old filters exist but none is a Jira filter, for example a list holding
            // only TFS filters.
            if (oldFilters.Count > 0 && !oldFilters.Filter(f => f.IsJiraFilter()).Any())
            {
                Log.Info("Old Jira filters are not defined. Skipping initial synchronization from Jira");
                return true;
            }

            return false;
        }
        
        public bool ShouldInitialSynchronizationFromTfsBeStopped(SyncProfile syncProfile)
        {
            var isGuardEnabled = configService.Get("skipSynchronizationWithoutFilters", false);
            
            if (!isGuardEnabled)
            {
                return false;
            }
            
            var syncQueryFilter = syncProfile.SynchronizationQueryFilter;
            var oldFilters = syncProfile.SynchronizationFilters;
            
            if (syncQueryFilter != null)
            {
                if (!syncQueryFilter.AzureFilteringEnabled)
                {
                    Log.Info("WIQL filters are disabled. Skipping initial synchronization from Azure");
                    return true;
                }

                if (string.IsNullOrWhiteSpace(syncQueryFilter.WiqlFilterText))
                {
                    Log.Info("WIQL filters are enabled but are empty. Skipping initial synchronization from Azure");
                    return true;
                }

                return false;
            }
            
            if (oldFilters.Count == 0)
            {
                Log.Info("Old filters are not defined. Skipping initial synchronization from Azure");
                return true;
            }
            
            // Mirrors the Jira case: a list with only Jira filters stops the initial sync from
            // Azure.
            if (oldFilters.Count > 0 && !oldFilters.Filter(f => f.IsTfsFilter()).Any())
            {
                Log.Info("Old TFS filters are not defined. Skipping initial synchronization from Azure");
                return true;
            }

            return false;
        }

        public bool ShouldPeriodicSynchronizationBeStopped(SyncProfile syncProfile)
        {
            var isGuardEnabled = configService.Get("skipSynchronizationWithoutFilters", false);
            
            if (!isGuardEnabled)
            {
                return false;
            }
            
            var syncQueryFilter = syncProfile.SynchronizationQueryFilter;
            var oldFilters = syncProfile.SynchronizationFilters;
            
            if (syncQueryFilter != null)
            {
                // These checks are gated by SyncDirection and run TFS first, then Jira. Example:
                // direction FromJIRA only, Jira filtering on with JQL "project = X" and Azure
                // filtering off gives false, because the WIQL checks are skipped. With both
                // directions set, the same profile stops.
                if (IsPeriodicSyncFromTfsEnabled(syncProfile) && !syncQueryFilter.AzureFilteringEnabled)
                {
                    Log.Info("WIQL filters are disabled. Skipping synchronization");
                    return true;
                }

                if (IsPeriodicSyncFromTfsEnabled(syncProfile) && string.IsNullOrWhiteSpace(syncQueryFilter.WiqlFilterText))
                {
                    Log.Info("WIQL filters are enabled but are empty. Skipping synchronization");
                    return true;
                }

                if (IsPeriodicSyncFromJiraEnabled(syncProfile) && !syncQueryFilter.JiraFilteringEnabled)
                {
                    Log.Info("JQL filters are disabled. Skipping synchronization");
                    return true;
                }

                if (IsPeriodicSyncFromJiraEnabled(syncProfile) && string.IsNullOrWhiteSpace(syncQueryFilter.JqlFilterText))
                {
                    Log.Info("JQL filters are enabled but are empty. Skipping synchronization");
                    return true;
                }

                return false;
            }
            
            // An empty old list stops every periodic sync, whatever the direction, even one with
            // neither flag set.
            if (oldFilters.Count == 0)
            {
                Log.Info("Old filters are not defined. Skipping synchronization");
                return true;
            }
            
            
            if (oldFilters.Count > 0)
            {
                var tfsFilters = oldFilters.Filter(f => f.IsTfsFilter());
                var jiraFilters = oldFilters.Filter(f => f.IsJiraFilter());
                
                // Each enabled direction needs at least one old filter of its own kind; a
                // direction that is not enabled needs none.
                if (IsPeriodicSyncFromTfsEnabled(syncProfile) && !tfsFilters.Any())
                {
                    Log.Info("Old TFS filters are not defined. Skipping synchronization");
                    return true;
                }

                if (IsPeriodicSyncFromJiraEnabled(syncProfile) && !jiraFilters.Any())
                {
                    Log.Info("Old Jira filters are not defined. Skipping synchronization");
                    return true;
                }
            }
            

            return false;
        }
        
        /// <summary>
        /// This is a bitwise test, so a direction holding both flags counts as enabled for Jira and
        /// for TFS.
        /// </summary>
        private bool IsPeriodicSyncFromJiraEnabled(SyncProfile syncProfile)
        {
            return (syncProfile.SyncDirection & SyncDirection.FromJIRA) != 0;
        }
        
        private bool IsPeriodicSyncFromTfsEnabled(SyncProfile syncProfile)
        {
            return (syncProfile.SyncDirection & SyncDirection.FromTFS) != 0;
        }
    }
}
