/*
 * Rewrites Jira image URLs in a field value to a TFS attachment URL tagged with
 * syncedByTfs4Jira=true. REST URLs also get a fileName query parameter.
 */
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Attachments;
using System;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models.Attachments;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Models.Attachments;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages
{
	public class JiraToAzureUrlReplacer
	{
		public string ReplaceUrlRegardlessUrlFormat(string currentValue, string jiraUrl, IAttachment att, string fileName)
		{
			// The first pass replaces the absolute form: "http" followed by the fewest characters
			// without whitespace, quotes or angle brackets, then the escaped jiraUrl. Attachment
			// types other than SOAP and REST leave the text unchanged.
			currentValue = att switch
			{
				TfsSoapAttachment _ => System.Text.RegularExpressions.Regex.Replace(currentValue, @"http[^\s""'<>]*?" + System.Text.RegularExpressions.Regex.Escape(jiraUrl),
					$"{att.Url}&syncedByTfs4Jira=true"),
				TfsRestAttachment _ => System.Text.RegularExpressions.Regex.Replace(currentValue, "http[^\\s\"'<>]*?" + System.Text.RegularExpressions.Regex.Escape(jiraUrl),
					$"{att.Url}?fileName={fileName}&syncedByTfs4Jira=true"),
				_ => currentValue
			};
			// The second pass replaces any remaining literal occurrences of jiraUrl, such as
			// relative paths not preceded by http.
			currentValue = att switch
			{
				TfsSoapAttachment _ => currentValue.Replace(jiraUrl, $"{att.Url}&syncedByTfs4Jira=true"),
				TfsRestAttachment _ => currentValue.Replace(jiraUrl, $"{att.Url}?fileName={fileName}&syncedByTfs4Jira=true"),
				_ => currentValue
			};
			return currentValue;
		}
	}
}
