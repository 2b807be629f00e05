/*
 * Renders td and th as cell markup: | before a data cell and || before a header cell, with the row
 * converter supplying the closing delimiter.
 */
using System;
using System.Web.WebPages;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    public class TableCellConverter : ConverterBase
    {
        public TableCellConverter(Converter converter) : base(converter)
        {
            Converter.Register("td", this);
            Converter.Register("th", this);
        }

        public override string Convert(HtmlNode node)
        {
            string ret = TreatChildren(node);

            if (ret != null)
            {
                ret = FixContentValueIfEmpty(ret);
            }

            // When the swapVerticalLineWithVerticalLineExtenstion setting is on, pipes in cell
            // text become ⏐, so they are not read as column separators.
            if (ret != null && this.Converter.ConfigService.Get("swapVerticalLineWithVerticalLineExtenstion", false))
            {
                ret = ret.Replace('|', '⏐');
            }

            if (node.Name.ToLower() == "th")
            {
                return "||" + ret; // Append it by ourselves as table need a text to parse column information
            }

            return "|" + ret;
        }

        /// <summary>
        /// An empty cell becomes a single space; otherwise its "|" followed by the next cell's "|"
        /// would form "||", the header cell marker.
        /// </summary>
        private string FixContentValueIfEmpty(string content)
        {
            content = content.Trim();
            if (content.IsEmpty())
            {
                content = " ";
            }

            return content;
        }
    }
}
