/*
 * Chooses which Jira comment service posts a synchronized comment. The internal Service Desk
 * service, which posts non-public comments, is used only for a Service Desk project whose profile
 * sets comment visibility to something other than External. Every other project type or visibility
 * uses the standard issue comment API.
 */
using System;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Services.Jira.Projects;

namespace ZaldaLor.Synchronizer.Services.Jira.Comments
{
    public class JiraCommentServiceProvider : IJiraCommentServiceProvider
    {
        private readonly JiraStandardCommentService jiraStandardCommentService;
        private readonly JiraInternalServiceDeskCommentService jiraInternalServiceDeskCommentService;
        private readonly IJiraProjectTypeKeyDiscoverer jiraProjectTypeKeyDiscoverer;

        public JiraCommentServiceProvider(JiraStandardCommentService jiraStandardCommentService,
            JiraInternalServiceDeskCommentService jiraInternalServiceDeskCommentService,
            IJiraProjectTypeKeyDiscoverer jiraProjectTypeKeyDiscoverer)
        {
            this.jiraStandardCommentService =
                jiraStandardCommentService ?? throw new ArgumentNullException(nameof(jiraStandardCommentService));
            this.jiraInternalServiceDeskCommentService = jiraInternalServiceDeskCommentService ??
                                                         throw new ArgumentNullException(
                                                             nameof(jiraInternalServiceDeskCommentService));
            this.jiraProjectTypeKeyDiscoverer = jiraProjectTypeKeyDiscoverer ??
                                                throw new ArgumentNullException(nameof(jiraProjectTypeKeyDiscoverer));
        }

        public IJiraCommentService GetJiraCommentService(SynchronizationProfile synchronizationProfile)
        {
            // The discoverer caches each project's type for 900 seconds, so repeated calls for the
            // same project normally skip a fresh lookup. For example, a Service Desk project with
            // External visibility fails the second test and falls through to the standard service.
            if (jiraProjectTypeKeyDiscoverer.DiscoverProjectType(synchronizationProfile) ==
                Utils.Jira.JiraProjectTypeKey.ServiceDesk &&
                synchronizationProfile.JiraServiceDeskCommentVisibility != Domain.Entity.JiraServiceDeskCommentVisibility.External)
            {
                return jiraInternalServiceDeskCommentService;
            }
            else
            {
                return jiraStandardCommentService;
            }
        }
    }
}
