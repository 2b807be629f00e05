/*
 * Keeps a comment within a 32767-character limit. When the comment and footer together fit, the
 * comment comes back unchanged; otherwise it is truncated and a notice is appended giving the
 * number of characters removed and a link to the full text in TFS.
 */
using log4net;

namespace ZaldaLor.Synchronizer.Services.Comments
{
    public class JiraCommentLengthControl : IJiraCommentLengthControl
    {
        private const int JIRA_CHARS_COUNT_LIMIT = 32767;
        private const int RESERVE_FOR_CUT_OFF_INFO = 500;

        private const string TOO_LONG_COMMENT_FOOTER = " [...]\n" +
            "----\n" +
            "This comment was too long to be synchronized - {0} chars were cut off.\n" +
            "See [full message|{1}] in TFS.\n" +
            "----";

        private static readonly ILog Log = LogManager.GetLogger(typeof(AzureToJiraCommentUploader));

        public string CutCommentAndAddInfoIfNeeded(string comment, string footer, string tfsUrl)
        {
            int commentLength = comment.Length;
            int footerLength = footer.Length;
            // The footer only counts toward the limit here; it is never appended by this method.
            if (commentLength + footerLength <= JIRA_CHARS_COUNT_LIMIT)
            {
                return comment;
            }

            // Despite its name, charsToCut is the length of the prefix that is kept, with 500
            // characters reserved for the notice. For example, a 200-char footer keeps 32067
            // chars, so a 40000-char comment reports 7933 cut off.
            int charsToCut = (JIRA_CHARS_COUNT_LIMIT - RESERVE_FOR_CUT_OFF_INFO - footerLength);
            Log.Warn($"Comment was to long to be synced to Jira, cutting it by {charsToCut} chars. Limit is {JIRA_CHARS_COUNT_LIMIT} character long.");

            return comment.Substring(0, charsToCut)
                + string.Format(TOO_LONG_COMMENT_FOOTER, (commentLength - charsToCut), tfsUrl);
        }
    }
}
