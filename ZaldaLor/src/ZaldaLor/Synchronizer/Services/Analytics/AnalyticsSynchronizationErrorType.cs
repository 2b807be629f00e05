/*
 * Maps an exception to one of a fixed set of analytics error labels by searching its message for
 * known phrases. Each label is the shared "synchronization error : " prefix plus a short
 * description. Checks run in order and the first match wins. A message that matches nothing is
 * logged at debug level and reported as UnknownError.
 */
using System;
using log4net;
using ZaldaLor.Synchronizer.Helpers;

namespace ZaldaLor.Synchronizer.Services.Analytics
{
    public class AnalyticsSynchronizationErrorType
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AnalyticsSynchronizationErrorType));

        /// <summary>
        /// Prefix joined at compile time to every label below, so they all read "synchronization
        /// error : …".
        /// </summary>
        private const string ActionName = "synchronization error : ";
        public const string UnknownError = ActionName + "unknown error";
        public const string JiraIssueNotFound = ActionName + "jira issue not found";
        public const string WorkItemHasNoHistoryOfStateTransitions =
            ActionName + "work item has no history of state transitions";
        public const string NoValueIsMapped = ActionName + "no value is mapped";
        public const string NoSprintInJira = ActionName + "there is no sprint in jira";
        public const string MethodNotAllowed = ActionName + "method not allowed";
        public const string BadGateway = ActionName + "bad gateway";
        public const string FieldInTfsDoesNotExist = ActionName + "custom field in tfs does not exist";
        public const string TreePathMappingValueNotAllowed = ActionName + "tree path mapping value not allowed";
        public const string BadRequest = ActionName + "bad request";
        public const string FieldValuesNotValid = ActionName + "field values not valid";
        public const string FieldValueIsNotAmongstAllowedValues = ActionName + "field value is not amongst allowed values";
        
        /// <summary>
        /// Order matters only where phrases overlap. For example, "The remote server returned an
        /// error: (400) Bad Request" misses the earlier 405 and 502 checks and returns BadRequest.
        /// </summary>
        public static string GetErrorTypeName(Exception exception)
        {
            // The message is lowercased first, so matching ignores case even in the mixed-case
            // phrases below.
            var em = exception.Message.ToLowerInvariant();
            // Needs all three phrases, so a Jira "not found" message that does not mention a
            // linked TFS work item is left to the later checks.
            if (em.ContainsIgnoreCase("jira issue") && em.ContainsIgnoreCase("linked with tfs work item") &&
                em.ContainsIgnoreCase("not found"))
            {
                return JiraIssueNotFound;
            }

            if (em.ContainsIgnoreCase("Issue Does Not Exist"))
            {
                return JiraIssueNotFound;
            }

            if (em.ContainsIgnoreCase("work item has no history of state transitions"))
            {
                return WorkItemHasNoHistoryOfStateTransitions;
            }
            
            // Both halves must appear. A message naming the map Values mode without the missing
            // default is not classified here.
            if (em.ContainsIgnoreCase("mapping mode is set to map Values") &&
                       em.ContainsIgnoreCase("and no default value is selected"))
            {
                return NoValueIsMapped;
            }

            if (em.ContainsIgnoreCase("trying to synchronize the sprint field in jira by sprint name, but there is no sprint in jira called"))
            {
                return NoSprintInJira;
            }

            if (em.ContainsIgnoreCase("(405) method not allowed"))
            {
                return MethodNotAllowed;
            }

            if (em.ContainsIgnoreCase("(502) bad gateway"))
            {
                return BadGateway;
            }

            if (em.ContainsIgnoreCase("a field definition") &&
                       em.ContainsIgnoreCase("in the work item type definition file does not exist"))
            {
                return FieldInTfsDoesNotExist;
            }
            
            if (em.ContainsIgnoreCase("no treepath allowed value ending with") &&
                      em.ContainsIgnoreCase("was found for field"))
            {
                return TreePathMappingValueNotAllowed;
            }
            if (em.ContainsIgnoreCase("the remote server returned an error: (400) bad request"))
            {
                return BadRequest;
            }
            if (em.ContainsIgnoreCase("field values were not valid and could not be set"))
            {
                return FieldValuesNotValid;
            }
            if (em.ContainsIgnoreCase("is not amongst allowed values for field"))
            {
                return FieldValueIsNotAmongstAllowedValues;
            }

            // Logs the raw message so phrases not yet covered can be found in the debug log.
            Log.DebugFormat("The following error type is unknown for analytics: '{0}'", exception.Message);

            return UnknownError;
        }
    }
}
