using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.HtmlToSteps.Nodes
{
    /// <summary>
    /// Each table row of data cells is one step, its cells in the order Step, Action, Expected
    /// Result, Step Id. The header row gives no step. A Step Id that is not a number (a row added in
    /// Jira) leaves the id 0, so the step is numbered as a new one.
    /// </summary>
    public class Tr : HtmlNodeConverter
    {
        public override List<string> SupporrtedTags => new List<string>() { "tr" };

        public Tr(List<IHtmlNodeConverter> nodeConverters, StepsModel stepsModel) : base(nodeConverters, stepsModel)
        {
        }

        public override string ConvertToString(HtmlNode node)
        {
            return ConvertStringChildren(node);
        }

        public override void ConvertToStepsModel(HtmlNode node)
        {
            if (node.ChildNodes.Any(child => child.Name == "th"))
            {
                return;
            }

            StepsModel.CurrentStep = new Step();
            ConvertStepsModelChildren(node);

            var stepId = StepsModel.CurrentStep.ParametrizedStrings.LastOrDefault()?.Content;
            StepsModel.CurrentStep.StepId = int.TryParse(stepId, out var id) ? id : 0;
            StepsModel.Steps.Add(StepsModel.CurrentStep);
        }
    }
}
