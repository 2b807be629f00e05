/*
 * Turns each "br" element into a single line break, ignoring its children; the constructor
 * registers it for "br" with the converter it is given.
 */
using System;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters.Steps.Nodes
{
    public class Br : StepsConverter
    {
        public Br(StepsToMarkupConverter toMarkdownConverter) : base(toMarkdownConverter)
        {
            ToMarkdownConverter.Register("br", this);
        }
        
        public override string Convert(HtmlNode node)
        {
            return $"{Environment.NewLine}";
        }
    }
}
