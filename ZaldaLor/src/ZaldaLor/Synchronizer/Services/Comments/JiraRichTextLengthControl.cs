/*
 * Keeps text sent to Jira within a configured character limit. The constructor reads the limit
 * once, and TruncateTextAndAddInfoIfNeeded either returns the text unchanged or cuts it and
 * appends a cut-off notice built from the TFS link.
 */
using log4net;
using ZaldaLor.Synchronizer.Tfs4jira2.Configuration;

namespace ZaldaLor.Synchronizer.Services.Comments;

public class JiraRichTextLengthControl : IJiraRichTextLengthControl
{
    private const string JIRA_TEXT_FIELD_CHARACTER_LIMIT_CONFIG_KEY = "jiraTextFieldCharacterLimit";
    private static readonly ILog Log = LogManager.GetLogger(typeof(AzureToJiraCommentUploader));

    private readonly int jiraCharactersLimit;

    public JiraRichTextLengthControl(IConfigService configService)
    {
        jiraCharactersLimit = configService.Get(
            JIRA_TEXT_FIELD_CHARACTER_LIMIT_CONFIG_KEY,
            RichTextFieldsConfiguration.JIRA_CHARS_COUNT_DEFAULT_LIMIT);

        // A configured limit of 0 means no limit. With int.MaxValue, every length check passes.
        if (jiraCharactersLimit == 0)
        {
            jiraCharactersLimit = int.MaxValue;
        }
    }

    public string TruncateTextAndAddInfoIfNeeded(string text, string tfsUrl, string footer = "")
    {
        var textLength = text.Length;
        var footerLength = footer.Length;

        // The footer is only counted here and is never appended to the result. When text plus
        // footer fit, the text comes back unchanged.
        if (textLength + footerLength <= jiraCharactersLimit)
        {
            return text;
        }

        var moreSpaceNeeded = RichTextFieldsConfiguration.RESERVE_FOR_CUT_OFF_INFO + footerLength;
        // Room is left for both the notice and the footer. For example, with limit 1000, footer
        // 100 and text 950, the total of 1050 exceeds 1000, so the text is cut at 900 minus
        // RESERVE_FOR_CUT_OFF_INFO.
        var cutAt = jiraCharactersLimit - moreSpaceNeeded;

        // A footer or reserve larger than the limit would make cutAt negative, which Substring
        // rejects. At 0, only the notice is returned.
        if (cutAt < 0)
        {
            cutAt = 0;
        }

        Log.Warn($"Text was to long to be synced fully to Jira, cutting it by {textLength - cutAt} chars. Limit is {jiraCharactersLimit} character long.");

        return text.Substring(0, cutAt) +
                string.Format(RichTextFieldsConfiguration.TOO_LONG_TEXT_FOOTER_FULL, tfsUrl);
    }
}
