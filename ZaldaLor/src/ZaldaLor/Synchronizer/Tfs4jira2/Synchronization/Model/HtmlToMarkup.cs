using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;


namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model
{
    /// <summary>
    /// Converts TFS HTML to Jira wiki markup with ordered regex substitutions, then strips
    /// remaining tags and decodes entities.
    /// </summary>
    public class HtmlToMarkup
    {
        /// <summary>
        /// Order matters: raw newlines are dropped first so that only &lt;br&gt;, &lt;p&gt; and
        /// &lt;li&gt; produce line breaks. Example: "a\n&lt;br&gt;b" becomes "a\nb".
        /// </summary>
        private static readonly List<KeyValuePair<string, string>> HtmlToJiraMarkupSubstitute = new List<KeyValuePair<string, string>>
        {
            // Do not remove new lines. We would like to preserve formatting from TFS - this means that in Jira
            // we could see new lines where these lines are intended by the DoD (e.g. like html-new-lines in TFS, because
            // in html we don't use \n for new line, in html it's <br/> ). 
            // The newlines from source should be already decoded in GetRawHtmlField.
            new KeyValuePair<string,string>("\n", ""),
            new KeyValuePair<string, string>("<br/>", "\n"),
            new KeyValuePair<string, string>("<br>", "\n"),
            new KeyValuePair<string, string>("<p>", "\n"),
            new KeyValuePair<string, string>("<li>", "\n* "),
            new KeyValuePair<string, string>("<strong>([^<]+)</strong>", "*$1*"),
            new KeyValuePair<string, string>("<b>([^<]+)</b>", "*$1*"),
            new KeyValuePair<string, string>("<i>([^<]+)</i>", "_$1_"),
            new KeyValuePair<string, string>("<em>([^<]+)</em>", "_$1_"),
            new KeyValuePair<string, string>("<u>([^<]+)</u>", "+$1+"),
            new KeyValuePair<string, string>("<ins>([^<]+)</ins>", "+$1+"),
            new KeyValuePair<string, string>("<a href=\"(.*?)\".*?>(.*?)</a>", "[$2|$1]")
        };


        private static readonly Regex Tag = new Regex("<.*?>");

        /// <summary>
        /// Null input returns null. Every pattern is run with IgnoreCase, so &lt;BR&gt; and
        /// &lt;Strong&gt; are converted too.
        /// </summary>
        public static string HtmlToJiraMarkup(string tfsValue)
        {
            if (tfsValue == null)
            {
                return null;
            }

            string jiraValue = HtmlToJiraMarkupSubstitute.Aggregate(tfsValue, (current, substitute) =>
                Regex.Replace(current, substitute.Key, substitute.Value, RegexOptions.IgnoreCase | RegexOptions.Multiline));

            // The leftover-tag strip runs before decoding, so an encoded "&lt;b&gt;" survives as
            // literal "<b>" text instead of being removed.
            jiraValue = Tag.Replace(jiraValue, "");
            jiraValue = HttpUtility.HtmlDecode(jiraValue);

            return jiraValue;
        }
    }
}
