/*
 * A thin wrapper around a SkipIssues instance that passes the issues, context and cancellation
 * token straight through and returns its result, adding no filtering of its own.
 */
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Initial
{
    public class SkippedIssuesAdaptor
    {
        private readonly SkipIssues skipIssues;
        
        public SkippedIssuesAdaptor(SkipIssues skipIssues)
        {
            this.skipIssues = skipIssues;
        }

        public IEnumerable<JToken> RemoveIssuesToSkip(IEnumerable<JToken> issues, SynchronizationContext context, CancellationToken cancellationToken)
        {
            return this.skipIssues.RemoveIssuesToSkip(issues, context, cancellationToken);
        }
    }
}
