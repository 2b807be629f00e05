/*
 * Stores and validates the settings used to migrate this synchronizer to a Jira cloud instance.
 * Four values live in application settings. The Jira token and the migration token are encoded
 * with the synchronizer Guid and decoded on read. Saving runs in a fixed order: the connection
 * test, then registration with the Connect App, then the write. Nothing is written when the test
 * or the registration throws. Both public entry points first combine the given settings with the
 * stored ones through WithDefaultTokensFrom.
 */
using log4net;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Models.Migration;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services
{
	public class MigrationService : IMigrationService
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(MigrationService));

		private static readonly string AppSettingsJiraEmail = "MIGRATION_JIRA_EMAIL";
		private static readonly string AppSettingsJiraToken = "MIGRATION_JIRA_TOKEN";
		private static readonly string AppSettingsMigrationToken = "MIGRATION_TOKEN";
		private static readonly string AppSettingsEnableMigratedProfiles = "MIGRATION_ENABLE_NEW_PROFILES";

		private static readonly string JiraApiMyselfEndpoint = "/rest/api/2/myself";

		private readonly IApplicationSettingsService applicationSettingsService;
		private readonly IJsonServiceWrapper jsonServiceWrapper;
		private readonly IMigrationTokenProvider migrationTokenProvider;
		private readonly ICryptoService cryptoService;
		private readonly IAuthenticationFactory authenticationFactory;

		public MigrationService(
			IApplicationSettingsService applicationSettingsService,
			IJsonServiceWrapper jsonServiceWrapper,
			IMigrationTokenProvider migrationTokenProvider,
			ICryptoService cryptoService,
			IAuthenticationFactory authenticationFactory)
		{
			this.applicationSettingsService = applicationSettingsService ?? throw new ArgumentNullException(nameof(applicationSettingsService));
			this.jsonServiceWrapper = jsonServiceWrapper ?? throw new ArgumentNullException(nameof(jsonServiceWrapper));
			this.migrationTokenProvider = migrationTokenProvider ?? throw new ArgumentNullException(nameof(migrationTokenProvider));
			this.cryptoService = cryptoService ?? throw new ArgumentNullException(nameof(cryptoService));
			this.authenticationFactory = authenticationFactory ?? throw new ArgumentNullException(nameof(authenticationFactory));
		}

		public MigrationSettings GetMigrationSettings()
		{
			var synchronizerGuid = applicationSettingsService.SynchronizerGuid;

			var jiraEmail = applicationSettingsService.GetSetting(AppSettingsJiraEmail);
			var encryptedJiraToken = applicationSettingsService.GetSetting(AppSettingsJiraToken);
			var encryptedMigrationToken = applicationSettingsService.GetSetting(AppSettingsMigrationToken);
			// Only the exact string bool.TrueString turns this on. Save writes bool.ToString,
			// which yields that same form, so a saved true reads back as true.
			var enableMigratedProfiles = applicationSettingsService.GetSetting(AppSettingsEnableMigratedProfiles) == bool.TrueString;

			return new MigrationSettings
			{
				JiraEmail = jiraEmail,
				JiraToken = cryptoService.DecodeSynchronizerPassword(encryptedJiraToken, synchronizerGuid),
				MigrationToken = cryptoService.DecodeSynchronizerPassword(encryptedMigrationToken, synchronizerGuid),
				EnableMigratedProfiles = enableMigratedProfiles
			};
		}

		public void SaveMigrationSettings(MigrationSettings migrationSettingsWithNullableTokens)
		{
			// SaveMigrationSettings and TestJiraConnection each combine the settings with the
			// stored ones separately, so the stored settings are read twice during a save.
			var migrationSettings = migrationSettingsWithNullableTokens.WithDefaultTokensFrom(GetMigrationSettings());

			TestJiraConnection(migrationSettings);

			var synchronizerGuid = applicationSettingsService.SynchronizerGuid;

			try
			{
				Log.Debug("Registering synchronizer in Connect App");
				RegisterSynchronizerInConnectApp(synchronizerGuid.ToString(), migrationSettings);
				Log.Debug("Successfully registered synchronizer in Connect App");
			}
			catch (Exception e)
			{
				Log.Error("Error while registering synchronizer in Connect App", e);
				// Any failure here, whatever its cause, reaches the caller with a message about
				// the migration token, and the original exception is kept as the inner one.
				throw new Exception("Migration token is invalid or has expired. Generate a new token in Jira cloud - TFS4JIRA settings", e);
			}

			string jiraEmail = migrationSettings.JiraEmail;
			string encryptedJiraToken = cryptoService.EncodeSynchronizerPassword(migrationSettings.JiraToken, synchronizerGuid);
			string encryptedMigrationToken = cryptoService.EncodeSynchronizerPassword(migrationSettings.MigrationToken,
				synchronizerGuid);
			var enableMigratedProfiles = migrationSettings.EnableMigratedProfiles.ToString();

			try
			{
				Log.Debug("Saving migration application settings to the database");
				applicationSettingsService.SetSettings(new KeyValuePair<string, string>(AppSettingsJiraEmail, jiraEmail),
					new KeyValuePair<string, string>(AppSettingsJiraToken, encryptedJiraToken),
					new KeyValuePair<string, string>(AppSettingsMigrationToken, encryptedMigrationToken),
					new KeyValuePair<string, string>(AppSettingsEnableMigratedProfiles, enableMigratedProfiles));
			}
			catch (Exception e)
			{
				Log.Error("Error while saving migration application settings to the database", e);
				// Rethrows without wrapping, after registration already succeeded, so the Connect
				// App entry can exist while the local settings are unchanged.
				throw;
			}
		}

		public void TestJiraConnection(MigrationSettings migrationSettingsWithNullableTokens)
		{
			var migrationSettings = migrationSettingsWithNullableTokens.WithDefaultTokensFrom(GetMigrationSettings());

			// The Jira cloud address comes from the token payload, not from the settings, so an
			// invalid token stops the check before any request is made.
			var migrationTokenIsValid = migrationTokenProvider.GetMigrationPayloadIfValid(migrationSettings.MigrationToken, out var migrationTokenPayload);
			if (!migrationTokenIsValid)
			{
				throw new Exception("Migration token is invalid.");
			}

			var jiraUrl = migrationTokenPayload.JiraCloudUrl;
			var jiraEmail = migrationSettings.JiraEmail;
			var jiraToken = migrationSettings.JiraToken;
			var jiraSystemAuthentication = authenticationFactory.Create(jiraEmail, jiraToken);
			// Trimming both ends of the address keeps a trailing slash from doubling before the
			// endpoint path.
			var getUrl = $"{jiraUrl.Trim('/')}{JiraApiMyselfEndpoint}";

			// The response is discarded. The outcome of the check is whether GetJson completes
			// without throwing.
			jsonServiceWrapper.GetJson(getUrl, jiraSystemAuthentication);
		}


		/// <summary>
		/// Sends a PUT with no body, authorized by the migration token as a bearer credential, and
		/// expects 202 Accepted.
		/// </summary>
		private void RegisterSynchronizerInConnectApp(string synchronizerId, MigrationSettings migrationSettings) =>
			jsonServiceWrapper.PutJson(url: $"{BuildInfo.OnDemandDeploymentUrl}/rest/selfhosted/migration/{synchronizerId}/entry",
				authentication: BearerAuth.Create(migrationSettings.MigrationToken),
				json: null,
				expectedCode: HttpStatusCode.Accepted);
	}
}
