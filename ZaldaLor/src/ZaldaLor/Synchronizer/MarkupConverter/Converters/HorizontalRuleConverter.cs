/*
 * Emits four hyphens on a line of their own for every hr element, ignoring any attributes or
 * children it has.
 */
using System;
using Environment = System.Environment;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    public class HorizontalRuleConverter : ConverterBase
    {
        public HorizontalRuleConverter(Converter converter) : base(converter)
        {
            Converter.Register("hr", this);
        }

        public override string Convert(HtmlNode node)
        {
            return Environment.NewLine + "----" + Environment.NewLine;
        }
    }
}
