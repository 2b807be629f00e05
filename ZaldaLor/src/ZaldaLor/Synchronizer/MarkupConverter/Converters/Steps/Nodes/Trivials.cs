/*
 * Wraps bold, strong, heading, underline and italic elements in a marker: "*" for b, strong and h1
 * to h6, "+" for u, "_" for i. The mapping keys double as the registration list, so one new entry
 * both registers a tag and defines its marker.
 */
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters.Steps.Nodes
{
    public class Trivials : StepsConverter
    {
        private readonly IDictionary<string, string> mappings = new Dictionary<string, string>
        {
            {"b", "*"},
            {"strong", "*"},
            {"h1", "*"},
            {"h2", "*"},
            {"h3", "*"},
            {"h4", "*"},
            {"h5", "*"},
            {"h6", "*"},
            {"u", "+"},
            {"i", "_"}
        };

        public Trivials(StepsToMarkupConverter toMarkdownConverter) : base(toMarkdownConverter)
        {
            foreach (var nodeName in mappings.Keys)
            {
                ToMarkdownConverter.Register(nodeName, this);
            }
        }

        public override string Convert(HtmlNode node)
        {
            var child = TreatChildren(node);

            // Whitespace-only content, or a node inside an ancestor with the same tag, is returned
            // unwrapped. Otherwise the trimmed text is wrapped, so "<b> hi </b>" gives "*hi*".
            return string.IsNullOrEmpty(child.Trim()) || AlreadyItalic(node)
                ? child
                : $"{mappings[node.Name.ToLower()]}{child.Trim()}{mappings[node.Name.ToLower()]}";
        }

        private bool AlreadyItalic(HtmlNode node)
        {
            // This checks only for an ancestor with the same tag name as this node. So b inside b
            // is not wrapped twice, but b inside strong is.
            return node.Ancestors(node.Name.ToLower()).Any();
        }
    }
}
