/*
 * Handles em by wrapping the children's converted text in i tags, so italics come out as i rather
 * than em. ConvertToStepsModel computes that string and ignores the result.
 */
using HtmlAgilityPack;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.HtmlToSteps.Nodes
{
    public class Em : HtmlNodeConverter
    {
        public override List<string> SupporrtedTags => new List<string>() { "em" };
        public Em(List<IHtmlNodeConverter> nodeConverters, StepsModel stepsModel) : base(nodeConverters, stepsModel)
        {
        }

        public override string ConvertToString(HtmlNode node)
        {
            return "<i>" + ConvertStringChildren(node) + "</i>";
        }

        public override void ConvertToStepsModel(HtmlNode node)
        {
            ConvertToString(node);
        }
    }
}
