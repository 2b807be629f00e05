/*
 * Passes the document root, html, body, tbody and span elements through with no markup of their
 * own, so only their children's converted output appears. Registration happens in the constructor,
 * so creating the instance is what activates it.
 */
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters.Steps.Nodes
{
    public class ByPassStep : StepsConverter
    {
        public ByPassStep(StepsToMarkupConverter toMarkdownConverter) : base(toMarkdownConverter)
        {
            ToMarkdownConverter.Register("#document", this);
            ToMarkdownConverter.Register("html", this);
            ToMarkdownConverter.Register("body", this);
            ToMarkdownConverter.Register("tbody", this);
            ToMarkdownConverter.Register("span", this);
        }
        
        public override string Convert(HtmlNode node)
        {
            return TreatChildren(node);
        }
    }
}
