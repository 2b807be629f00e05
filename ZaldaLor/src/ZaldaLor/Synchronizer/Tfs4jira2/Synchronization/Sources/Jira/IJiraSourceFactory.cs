/*
 * Declares a factory for IJiraSource. CreateJiraSource takes no arguments, so any settings must
 * come from the factory's implementation.
 */
using ZaldaLor.Synchronizer.Connectors.Jira;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraFields;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira.Hierarchy;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira
{
    public interface IJiraSourceFactory
    {
        IJiraSource CreateJiraSource();
    }
}
