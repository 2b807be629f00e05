/*
 * Renders an anchor element as its children's converted output only; the href attribute is never
 * read here. The constructor registers it for "a".
 */
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters.Steps.Nodes
{
    public class LinkConverter : StepsConverter
    {
        public LinkConverter(StepsToMarkupConverter toMarkdownConverter) : base(toMarkdownConverter)
        {
            ToMarkdownConverter.Register("a", this);
        }
        
        public override string Convert(HtmlNode node)
        {
            return TreatChildren(node);
        }
    }
}
