using System.Collections.Generic;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.HtmlToSteps.Nodes
{
    /// <summary>
    /// The document and the blocks around Jira's steps table add nothing of their own; the table
    /// rows inside them become the steps.
    /// </summary>
    public class Container : HtmlNodeConverter
    {
        public override List<string> SupporrtedTags => new List<string>() { "#document", "html", "body", "div", "table", "thead", "tbody" };

        public Container(List<IHtmlNodeConverter> nodeConverters, StepsModel stepsModel) : base(nodeConverters, stepsModel)
        {
        }

        public override string ConvertToString(HtmlNode node)
        {
            return ConvertStringChildren(node);
        }

        public override void ConvertToStepsModel(HtmlNode node)
        {
            ConvertStepsModelChildren(node);
        }
    }
}
