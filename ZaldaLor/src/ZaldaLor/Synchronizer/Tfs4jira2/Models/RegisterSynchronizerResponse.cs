/*
 * JSON reply to synchronizer registration, holding an HTTP status and a Jira Cloud URL; neither is
 * required.
 */
using System.Net;
using Newtonsoft.Json;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Models
{
	public class RegisterSynchronizerResponse
	{
		[JsonProperty("status")]
		public HttpStatusCode Status { get; set; }

		[JsonProperty("jiraCloudUrl")]
		public string JiraCloudUrl { get; set; }
	}
}
