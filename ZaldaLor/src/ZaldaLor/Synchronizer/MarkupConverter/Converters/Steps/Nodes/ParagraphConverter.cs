/*
 * Renders a p element as a space, a line break, then its children's output, so each paragraph
 * starts on a new line. It is registered for "p" on construction.
 */
using System;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters.Steps.Nodes
{
    public class ParagraphConverter : StepsConverter
    {
        public ParagraphConverter(StepsToMarkupConverter toMarkdownConverter) : base(toMarkdownConverter)
        {
            ToMarkdownConverter.Register("p", this);
        }
        
        public override string Convert(HtmlNode node)
        {
            return $" {Environment.NewLine}{TreatChildren(node)}";
        }
    }
}
