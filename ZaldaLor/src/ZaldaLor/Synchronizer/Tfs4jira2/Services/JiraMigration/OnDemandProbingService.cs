/*
 * Polls OnDemand for one migration command and dispatches it to the handler registered for its
 * type. CallOnDemandForAction does nothing unless the stored migration token is valid. When it is,
 * the token becomes bearer auth for fetching a command and running the matching ICommandService,
 * and any processing failure is reported back through IOnDemandErrorService. Exceptions are caught
 * at one of the two levels, so CallOnDemandForAction itself does not throw.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration.Commands;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration
{
    public class OnDemandProbingService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(OnDemandProbingService));
        private readonly IOnDemandCommandSource onDemandCommandSource;
        private readonly IMigrationService migrationService;
        private readonly IMigrationTokenProvider migrationTokenProvider;
        private readonly IOnDemandErrorService onDemandErrorService;
        /// <summary>
        /// Maps each command type to its handler; a type with no entry here is logged and ignored.
        /// </summary>
        private readonly Dictionary<MigrationCommandType, ICommandService> commands;

        public OnDemandProbingService(IOnDemandCommandSource onDemandCommandSource, ICommandService onDemandEchoService,
            IOnDemandErrorService onDemandErrorService, ICommandService sendAllProfilesService, ICommandService onDemandGetProfilesService, IMigrationService migrationService, IMigrationTokenProvider migrationTokenProvider)
        {
            this.onDemandCommandSource = onDemandCommandSource;
            this.onDemandErrorService = onDemandErrorService;
            this.migrationService = migrationService;
            this.migrationTokenProvider = migrationTokenProvider;

            commands = new Dictionary<MigrationCommandType, ICommandService>
            {
                { MigrationCommandType.SEND_ALL_PROFILES, sendAllProfilesService},
                { MigrationCommandType.ECHO, onDemandEchoService},
                { MigrationCommandType.GET_MIGRATED_PROFILES, onDemandGetProfilesService}
            };
        }

        public async Task CallOnDemandForAction(CancellationToken cancellationToken)
        {
            try
            {
                // Reading the settings and checking the token happen inside this try, so a failure
                // there is only logged and nothing is sent to OnDemand.
                var migrationToken = migrationService.GetMigrationSettings().MigrationToken;
                if (migrationTokenProvider.IsMigrationTokenValid(migrationToken))
                {
                    await GetCommandAndResolveIt(migrationToken, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                Log.Error("Something went wrong for migration probing service, contact support", e);
            }
        }

        private async Task GetCommandAndResolveIt(string migrationToken, CancellationToken cancellationToken)
        {
            var auth = BearerAuth.Create(migrationToken);
            // Starts empty so that SendError still receives a value when fetching the command
            // fails before an id is known.
            var migrationId = string.Empty;
            try
            {
                Log.Debug("Call for action for OnDemand started");
                var command = await onDemandCommandSource.GetCommandForSynchronizer(auth, cancellationToken).ConfigureAwait(false);
                migrationId = command.MigrationId;
                // An unregistered command type is not an error: it is logged at debug level and
                // nothing is reported.
                if (commands.ContainsKey(command.CommandType))
                {
                    await commands[command.CommandType].ProcessCommand(command.MigrationId, auth, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    Log.Debug("No task for synchronizer");
                }
            }
            catch (Exception e)
            {
                Log.Error("Error while processing task from OnDemand", e);
                // Only the exception's message text is sent; if SendError itself throws, the
                // exception reaches the catch in CallOnDemandForAction and is only logged.
                onDemandErrorService.SendError(migrationId, auth, e.Message);
            }
        }
    }
}
