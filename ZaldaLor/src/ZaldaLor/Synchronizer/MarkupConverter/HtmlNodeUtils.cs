/*
 * Extension checks on HTML nodes. One tells whether a node is an li element with a direct child of
 * a given tag. The other tells whether a node's inner HTML is null, empty or only whitespace.
 */
using System.Linq;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter
{
    public static class HtmlNodeUtils
    {
        public static bool IsNodeListAndSynchronizedFromJiraRenderedValue(this HtmlNode htmlNode, string tagName)
        {
            // Looks only at direct children, not at deeper descendants.
            return htmlNode.Name == "li"
                && htmlNode.ChildNodes.Any(n => n.Name == tagName);
        }

		public static bool HasEmptyInnerHtml(this HtmlNode htmlNode)
		{
			return string.IsNullOrWhiteSpace(htmlNode.InnerHtml) || string.IsNullOrEmpty(htmlNode.InnerHtml);
		}
    }
}
