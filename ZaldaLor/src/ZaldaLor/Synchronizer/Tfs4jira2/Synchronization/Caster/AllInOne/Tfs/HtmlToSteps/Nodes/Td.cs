/*
 * Turns a table cell, header or data, into a new parameterized string of the steps model's current
 * step; the cell's string form is its children's HTML.
 */
using System.Collections.Generic;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.HtmlToSteps.Nodes
{
    /// <summary>
    /// A table cell is one parameterized string of the current step, holding the cell's HTML.
    /// </summary>
    public class Td : HtmlNodeConverter
    {
        public override List<string> SupporrtedTags => new List<string>() { "td", "th" };

        public Td(List<IHtmlNodeConverter> nodeConverters, StepsModel stepsModel) : base(nodeConverters, stepsModel)
        {
        }

        public override string ConvertToString(HtmlNode node)
        {
            return ConvertStringChildren(node);
        }

        public override void ConvertToStepsModel(HtmlNode node)
        {
            // Each cell replaces CurrentParamString and is appended, so cells keep their row
            // order; whitespace around the content is trimmed.
            StepsModel.CurrentStep.CurrentParamString = new ParametrizedString { Content = ConvertToString(node).Trim() };
            StepsModel.CurrentStep.ParametrizedStrings.Add(StepsModel.CurrentStep.CurrentParamString);
        }
    }
}
