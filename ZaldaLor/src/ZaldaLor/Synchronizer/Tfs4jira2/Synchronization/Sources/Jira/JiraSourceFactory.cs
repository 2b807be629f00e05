/*
 * Creates JiraSource instances that share the factory's issue factory, selector factory and clock.
 * Each call returns a new source with its own empty issue cache, so cached issues last only as
 * long as the caller keeps that source.
 */
using System;
using System.Reactive.PlatformServices;
using ZaldaLor.Synchronizer.Services.Selectors;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira
{
    public class JiraSourceFactory : IJiraSourceFactory
    {
        private readonly ISystemClock systemClock;
        private readonly IJiraIssueFactory jiraIssueFactory;
        private readonly ISelectorFactory selectorFactory;

        /// <summary>
        /// Takes the concrete SelectorFactory but stores it, and passes it on, as ISelectorFactory.
        /// </summary>
        public JiraSourceFactory(
            IJiraIssueFactory jiraIssueFactory,
            SelectorFactory selectorFactory,
            ISystemClock systemClock)
        {
            this.jiraIssueFactory = jiraIssueFactory ?? throw new ArgumentNullException(nameof(jiraIssueFactory));
            this.selectorFactory = selectorFactory ?? throw new ArgumentNullException(nameof(selectorFactory));
            this.systemClock = systemClock ?? throw new ArgumentNullException(nameof(systemClock));
        }

        public IJiraSource CreateJiraSource()
        {
            return new JiraSource(jiraIssueFactory, selectorFactory, systemClock);
        }
    }
}
