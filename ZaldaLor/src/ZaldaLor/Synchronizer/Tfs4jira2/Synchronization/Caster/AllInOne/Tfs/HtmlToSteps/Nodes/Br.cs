/*
 * Handles br by emitting a self-closing br tag followed by the text ConvertStringChildren returns
 * for the node's children. ConvertToStepsModel computes that string and ignores the result.
 */
using System.Collections.Generic;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.HtmlToSteps.Nodes
{
    public class Br : HtmlNodeConverter
    {
        public override List<string> SupporrtedTags => new List<string>(){ "br" };

        public Br(List<IHtmlNodeConverter> nodeConverters, StepsModel stepsModel) : base(nodeConverters, stepsModel)
        {
        }

        public override string ConvertToString(HtmlNode node)
        {
            return "<br/>" + ConvertStringChildren(node);
        }

        public override void ConvertToStepsModel(HtmlNode node)
        {
            ConvertToString(node);
        }
    }
}
