/*
 * Renders one step element as a table row. Before converting the children, it adds two
 * parameterizedstring cells: the step's 1-based position among its parent's child nodes goes
 * first, and the node's id goes last. The row ends with a line break.
 */
using System;
using HtmlAgilityPack;
using ZaldaLor.Synchronizer.Extensions;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters.Steps.Nodes
{
    public class Step : StepsConverter
    {
        public Step(StepsToMarkupConverter toMarkdownConverter) : base(toMarkdownConverter)
        {
            ToMarkdownConverter.Register("step", this);
        }

        public override string Convert(HtmlNode node)
        {

            int index = node.ParentNode.ChildNodes.GetNodeIndex(node);
            // Each added cell ends in "|" through ParameterizedString, so the third child yields a
            // row beginning "|3|".
            node.PrependChild(CreateChildNode($"{index + 1}"));
            node.AppendChild(CreateChildNode(node.Id));
            var content = TreatChildren(node).TrimEnd();
            // A node named thead opens the row with "||", as a header row does. Every other name,
            // including step, opens it with "|".
            return $"{(node.Name.ToLower() == "thead" ? "||" : "|")}{content}{Environment.NewLine}";
        }

        private HtmlNode CreateChildNode(string innerHtml)
        {
            var node = HtmlNode.CreateNode("<parameterizedstring>");
            node.InnerHtml = innerHtml;
            return node;
        }

    }
}
