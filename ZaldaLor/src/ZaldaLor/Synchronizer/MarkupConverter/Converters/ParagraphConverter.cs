/*
 * Renders a p as its trimmed children followed by a blank line, preceded either by a blank line or
 * by list indentation.
 */
using System.Linq;
using Environment = System.Environment;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    public class ParagraphConverter : ConverterBase
    {
        public ParagraphConverter(Converter converter) : base(converter)
        {
            Converter.Register("p", this);
        }

        public override string Convert(HtmlNode node)
        {
            return IndentationFor(node) + TreatChildren(node).Trim() + Environment.NewLine + Environment.NewLine;
        }

        /// <summary>
        /// A p that is not the first child of its li is indented four spaces per enclosing ol or
        /// ul, so a second paragraph in an li of a ul inside an ol gets eight spaces.
        /// </summary>
        private string IndentationFor(HtmlNode node)
        {
            var levelOfDeepness = node.Ancestors("ol").Count() + node.Ancestors("ul").Count();

            if (node.ParentNode.Name.ToLowerInvariant() == "li" && (node.ParentNode.FirstChild == node) == false)
            {
                return new string(' ', (levelOfDeepness) * 4);
            }

            return Environment.NewLine + Environment.NewLine;
        }
    }
}
