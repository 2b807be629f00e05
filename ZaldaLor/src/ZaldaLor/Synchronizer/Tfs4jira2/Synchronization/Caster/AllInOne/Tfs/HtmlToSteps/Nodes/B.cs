/*
 * Handles b, strong and h1 to h6 alike, wrapping the text that ConvertStringChildren returns in b
 * tags, so a heading loses its level. ConvertToStepsModel builds that string and ignores it.
 */
using HtmlAgilityPack;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.HtmlToSteps.Nodes
{
    public class B : HtmlNodeConverter
    {
        public override List<string> SupporrtedTags => new List<string>() { "b", "strong", "h1", "h2", "h3", "h4", "h5", "h6" };
        public B(List<IHtmlNodeConverter> nodeConverters, StepsModel stepsModel) : base(nodeConverters, stepsModel)
        {
        }

        public override string ConvertToString(HtmlNode node)
        {
            return "<b>" + ConvertStringChildren(node) + "</b>";
        }

        public override void ConvertToStepsModel(HtmlNode node)
        {
            ConvertToString(node);
        }
    }
}
