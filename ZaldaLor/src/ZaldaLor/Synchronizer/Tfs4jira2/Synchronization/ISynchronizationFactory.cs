/*
 * Declares a factory for synchronization steps. Its single member builds an attachment
 * synchronization bound to a file size limit and returns it as the common ISynchronization
 * contract.
 */
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Tfs4jira2.Models.Jira;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraFields;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Hierarchy;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.LinksFilter;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sink;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization
{
    public interface ISynchronizationFactory
    {
        /// <summary>
        /// fileSizeLimit is a long, so it also accepts limits beyond the int range.
        /// </summary>
        ISynchronization CreateAttachmentSynchronization(long fileSizeLimit);
    }
}
