using log4net;

namespace ZaldaLor.Synchronizer.Services.Comments
{
    /// <summary>
    /// Keeps comment text within the length Jira accepts.
    /// </summary>
    public interface IJiraRichTextLengthControl
    {
        /// <summary>
        /// Checks if text or (text+footer) longer than Jira limit - truncates texts if
        /// </summary>
        /// <param name="text">source text</param>
        /// <param name="footer">footer to add to comment to Jira</param>
        /// <param name="tfsUrl">Url to work item in Tfs</param>
        string TruncateTextAndAddInfoIfNeeded(string text, string tfsUrl, string footer = "");
    }
}
