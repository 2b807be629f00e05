/*
 * Two constructors cover both directions of a missing custom field. The int overload names a work
 * item that lacks the field, and the string overload names a Jira issue that lacks it; each uses a
 * fixed message.
 */
using System;
namespace ZaldaLor.Synchronizer.Exceptions {
    public class MissingCustomFieldException : ApplicationException
    {
        public MissingCustomFieldException(int itemId, string customFieldName)
            : base($"Error getting issue key from work item. Work item #{itemId} doesn't contain field \"{customFieldName}\"")
        {
        }

        public MissingCustomFieldException(string issueKey, string customFieldName)
            : base($"Cannot get related Work Item Id from Jira issue {issueKey} because custom field {customFieldName} was not found in that issue")
        {
        }
    }
}
