/*
 * JSON property names used when reading Jira responses, kept as constants so every lookup shares
 * one spelling.
 */
namespace ZaldaLor.Synchronizer.Utils.Jira
{
	public static class JiraAttributeNames
	{
		public const string JIRA_DISPLAY_NAME = "displayName";
		public const string JIRA_EMAIL_ADDRESS = "emailAddress";
		public const string JIRA_USER_ACCOUNT_ID = "accountId";
		/// <summary>
		/// JIRA_USER_NAME and NAME hold the same string, so either constant reads the same key.
		/// </summary>
		public const string JIRA_USER_NAME = "name";
		public const string ID = "id";
		public const string KEY = "key";
		public const string VALUES = "values";
		public const string FIELDS = "fields";
		public const string SUBTASK = "subtask";
		public const string PROJECTS = "projects";
		public const string NAME = "name";
		public const string VALUE = "value";
		public const string FIELD_ID = "fieldId";
		public const string HIERARCHY_LEVEL = "hierarchyLevel";

		/// <summary>
		/// ISSUE_TYPES and ISSUE_TYPES_CLOUD_CASING differ only in the case of the T, so a lookup
		/// that must match either spelling needs both.
		/// </summary>
		public const string ISSUE_TYPES = "issuetypes";
		public const string ISSUE_TYPES_CLOUD_CASING = "issueTypes";
		public const string ISSUE_TYPE = "issuetype";
		public const string ALLOWED_VALUES = "allowedValues";
		public const string OPERATIONS = "operations";
		public const string SCHEMA = "schema";
		public const string TYPE = "type";
		public const string CUSTOM = "custom";
		public const string ITEMS = "items";
		public const string TOTAL = "total";
	}
}
