/*
 * Converts a text node. Whitespace-only text yields nothing. Other text goes through DecodeHtml
 * and loses every carriage return and line feed; it is trimmed as well when its parent is an ol or
 * ul.
 */
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters.Steps.Nodes
{
    public class StepText : StepsConverter
    {
        public StepText(StepsToMarkupConverter toMarkdownConverter) : base(toMarkdownConverter)
        {
            ToMarkdownConverter.Register("#text", this);
        }

        public override string Convert(HtmlNode node)
        {
            return node.InnerText.Trim() == string.Empty
                ? string.Empty
                : TreatText(node);
        }
        
        private string TreatText(HtmlNode node)
        {
            return TrimSpaces(node.ParentNode,
                DecodeHtml(node.InnerText)
                    .Replace("\r", "")
                    .Replace("\n", ""));
        }

        /// <summary>
        /// Example: "  item" directly under a ul becomes "item", but under a p it stays "  item".
        /// </summary>
        private string TrimSpaces(HtmlNode node, string content) => 
            node.Name.Equals("ol") || node.Name.Equals("ul") 
            ? content.Trim() 
            : content;
    }
}
