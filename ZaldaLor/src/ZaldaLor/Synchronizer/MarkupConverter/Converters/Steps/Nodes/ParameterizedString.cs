/*
 * Renders a parameterizedstring element as one table cell followed by a "|" separator, and returns
 * an empty string for description elements. The cell text is HTML-decoded, converted and trimmed,
 * and a single space stands in when nothing is left. A config switch swaps literal pipes for a
 * look-alike character so they are not read as separators.
 */
using HtmlAgilityPack;
using ZaldaLor.Synchronizer.Extensions;
using System;
using System.Web;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters.Steps.Nodes
{
    public class ParameterizedString : StepsConverter
    {
        public ParameterizedString(StepsToMarkupConverter toMarkdownConverter) : base(toMarkdownConverter)
        {
            ToMarkdownConverter.Register("parameterizedstring", this);
            ToMarkdownConverter.Register("description", this); // This will handle <description> tags
        }


        public override string Convert(HtmlNode node)
        {
            if (node.Name == "description")
            {
                return "";
            }

            // Existing logic for parameterizedstring nodes
            node.InnerHtml = HttpUtility.HtmlDecode(node.InnerText);
            // The line above reparses the decoded text as HTML, so escaped markup such as
            // "&lt;b&gt;x&lt;/b&gt;" becomes a real b element and goes through its own converter.
            string child = TreatChildren(node).Trim();
            // Example: text that is only whitespace trims to empty, so the result is " |".
            string text = child.IsNullOrEmpty() ? " " : child;
            if (ToMarkdownConverter.ConfigService.Get("swapVerticalLineWithVerticalLineExtenstion", false))
            {
                text = text.Replace('|', '⏐');
            }

            return text + "|";
        }
    }
}
