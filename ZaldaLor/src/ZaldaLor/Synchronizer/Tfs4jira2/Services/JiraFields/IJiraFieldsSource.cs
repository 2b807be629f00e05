/*
 * Declares how to list mappable Jira fields as key-value pairs, either from a saved profile or
 * from raw connection details.
 */
using System.Collections.Generic;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraFields
{
	public interface IJiraFieldsSource
	{
		/// <summary>
		/// filterFields defaults to true, so callers must pass false explicitly to get the list
		/// unfiltered.
		/// </summary>
		IList<KeyValuePair<string, string>> GetFieldsAvailableToMap(SyncProfile syncProfile,bool filterFields = true);
		IList<KeyValuePair<string, string>> GetCustomFieldsAvailableToMap(string url, string project, string user, string password, bool onDemand);
		KeyValuePair<string, string>? GetCustomFieldOfProfile(SyncProfile syncProfile);
	}
}
