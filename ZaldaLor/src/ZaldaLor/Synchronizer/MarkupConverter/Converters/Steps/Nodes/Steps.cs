/*
 * Renders a steps element as a line break, then the four-column header row Step, Action, Expected
 * Result, Step Id, then another line break. The converted child step rows follow.
 */
using System;
using HtmlAgilityPack;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters.Steps.Nodes
{
    public class Steps : StepsConverter
    {
        public Steps(StepsToMarkupConverter toMarkdownConverter) : base(toMarkdownConverter)
        {
            ToMarkdownConverter.Register("steps", this);
        }

        public override string Convert(HtmlNode node)
        {
            return $"{Environment.NewLine}||Step||Action||Expected Result||Step Id||{Environment.NewLine}{TreatChildren(node)}";
        }
    }
}
