/*
 * JSON payload of the migration token, with a required expiry and a required Jira Cloud URL.
 */
using Newtonsoft.Json;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Models.Migration
{
	public class MigrationTokenPayload
	{
		[JsonProperty("exp"), JsonRequired]
		public long Expires { get; set; }

		[JsonProperty("jiraCloudUrl"), JsonRequired]
		public string JiraCloudUrl { get; set; }
	}
}
