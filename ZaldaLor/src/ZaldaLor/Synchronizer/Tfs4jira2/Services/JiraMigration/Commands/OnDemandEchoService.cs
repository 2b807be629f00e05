/*
 * Handles an echo command by calling the cloud echo endpoint, with the migration id and
 * synchronizer id as request headers, and then reports completion right away.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration.Commands
{
    public class OnDemandEchoService : ICommandService
    {
        private readonly Guid synchronizerId;
        
        public OnDemandEchoService(Guid synchronizerId)
        {
            this.synchronizerId = synchronizerId;
        }

        public Task ProcessCommand(string migrationId, IAuthentication auth, CancellationToken cancellationToken)
        {
            // The cancellation token is not passed on, and the method returns a completed task
            // once this call returns.
            JsonService.GetJson(
                $"{BuildInfo.OnDemandDeploymentUrl}/rest/selfhosted/migration/command/echo",
                auth,
                new Dictionary<string, string>
                {
                    {"X-MIGRATION-ID", migrationId},
                    {"X-MIGRATION-SYNCHRONIZER-ID", synchronizerId.ToString()},
                });

            return Task.CompletedTask;
        }
    }
}
