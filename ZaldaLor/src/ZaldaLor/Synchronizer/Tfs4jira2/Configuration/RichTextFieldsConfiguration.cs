/*
 * Shared settings for cutting over-long rich-text fields: a default character count, a reserve
 * count, and footer text. The full footer opens with a separator line, embeds the identifier
 * sentence, and ends with a {0} slot for string formatting.
 */
using System.Configuration;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Configuration
{
    public class RichTextFieldsConfiguration
    {
        public static int JIRA_CHARS_COUNT_DEFAULT_LIMIT = 32767;

        public static int RESERVE_FOR_CUT_OFF_INFO = 500;

        public static string TOO_LONG_TEXT_FOOTER_IDENTIFIER = "Field has reached Jira’s allowed max character limit";
        public static string TOO_LONG_TEXT_FOOTER_FULL = "\n----\n" + TOO_LONG_TEXT_FOOTER_IDENTIFIER +
                                                         ". Exceeding content was truncated. For more information see https://docs.example/t4j/sh/doc/long-text-fields. \n \n Original work item: {0}";
    }
}
