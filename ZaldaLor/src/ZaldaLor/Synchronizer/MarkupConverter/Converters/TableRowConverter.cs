/*
 * Closes each tr or thead row. Trailing whitespace from its cells is trimmed, the closing | or ||
 * is appended with a newline, and runs of line breaks are collapsed, so cells a and b give |a|b|.
 */
using ZaldaLor.Synchronizer.Extensions;
using System;
using System.Linq;
using HtmlAgilityPack;
using Environment = System.Environment;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    public class TableRowConverter : ConverterBase
    {
        public TableRowConverter(Converter converter) : base(converter)
        {
            Converter.Register("tr", this);
            Converter.Register("thead", this);
        }

        public override string Convert(HtmlNode node)
        {
            var text = TreatChildren(node).TrimEnd();

            var prefix = isTableHeaderNode(node) ? "||" : "|";

            // The three replacements collapse repeated platform newlines, repeated \n characters,
            // and \n followed by a platform newline, leaving single breaks between rows.
            string formattedString = string.Format("{0}{1}{2}", text, prefix, Environment.NewLine)
                .RegexReplace($"({Environment.NewLine})+", Environment.NewLine)
                .RegexReplace("\n+", "\n")
                .RegexReplace("(\n" + Environment.NewLine + ")+", Environment.NewLine);

            return formattedString;
        }

        /// <summary>
        /// True for thead, or when every child is th; a whitespace text node among the children
        /// makes this false, and a row with no children makes it true.
        /// </summary>
        private bool isTableHeaderNode(HtmlNode node)
        {
            return node.Name.ToLower() == "thead" || node.ChildNodes.All(childNode => childNode.Name.ToLower() == "th");
        }
    }
}
