/*
 * JSON-mapped migration settings in which all four properties must be present.
 * WithDefaultTokensFrom returns a new copy in which missing tokens come from another instance.
 */
using Newtonsoft.Json;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Models.Migration
{
	public class MigrationSettings
	{
		[JsonProperty("jiraEmail"), JsonRequired]
		public string JiraEmail { get; set; }

		[JsonProperty("jiraToken"), JsonRequired]
		public string JiraToken { get; set; }

		[JsonProperty("migrationToken"), JsonRequired]
		public string MigrationToken { get; set; }

		[JsonProperty("enableMigratedProfiles"), JsonRequired]
		public bool EnableMigratedProfiles { get; set; }

		/// <summary>
		/// Only null tokens fall back to that's values; empty strings are kept, and the email and
		/// flag always come from this instance.
		/// </summary>
		public MigrationSettings WithDefaultTokensFrom(MigrationSettings that)
		{
			return new MigrationSettings
			{
				JiraEmail = JiraEmail,
				JiraToken = JiraToken ?? that.JiraToken,
				MigrationToken = MigrationToken ?? that.MigrationToken,
				EnableMigratedProfiles = EnableMigratedProfiles
			};
		}
	}
}
