/*
 * Decides whether a mapped Jira field should be left out of synchronization. Only rich text fields
 * are considered: the description field, or a custom field whose type is the textarea type. Such a
 * field is skipped when its current value in the issue JSON contains the too-long-text footer
 * identifier; every other field is kept.
 */
using System;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Helpers;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.Tfs4jira2.Configuration;
using log4net;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.FieldsFilter
{
	public class JiraFieldsFilter
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof (JiraFieldsFilter));

		public bool ShouldSkipField(JToken jiraIssue, FieldMapping fieldMapping)
		{
			bool shouldSkip = false;

			if (IsRichTextField(fieldMapping))
			{
				var fieldName = FieldMapper.ToJiraRealFieldName(fieldMapping.JiraField);
				// The null-conditional chain turns a missing field or a null value into null, and
				// the comparison with true then yields false, so the field is not skipped. The
				// "fields" object itself is indexed directly.
				shouldSkip = jiraIssue["fields"][fieldName]?.Value<string>()?.Contains(RichTextFieldsConfiguration.TOO_LONG_TEXT_FOOTER_IDENTIFIER) == true;
			}
			
			
			if (shouldSkip)
			{
				Log.Debug($"Skipping {fieldMapping.JiraField} as it contains rich text skip field");
			}

			return shouldSkip;
		}

		private bool IsRichTextField(FieldMapping fieldMapping)
		{
			// The standard field name is compared ignoring case, while the custom field type must
			// match exactly.
			return "description".Equals(fieldMapping.JiraField, StringComparison.OrdinalIgnoreCase) ||
				   "com.atlassian.jira.plugin.system.customfieldtypes:textarea".Equals(fieldMapping.JiraCustomFieldName);
		}
	}
}
