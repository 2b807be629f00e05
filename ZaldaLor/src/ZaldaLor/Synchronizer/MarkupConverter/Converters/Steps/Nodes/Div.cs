/*
 * Converts a div element to the joined output of its children and nothing more, registering itself
 * for "div" when constructed.
 */
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters.Steps.Nodes
{
    public class Div : StepsConverter
    {
        public Div(StepsToMarkupConverter toMarkdownConverter) : base(toMarkdownConverter)
        {
            ToMarkdownConverter.Register("div", this);
        }
        
        public override string Convert(HtmlNode node)
        {
            return TreatChildren(node);
        }
    }
}
