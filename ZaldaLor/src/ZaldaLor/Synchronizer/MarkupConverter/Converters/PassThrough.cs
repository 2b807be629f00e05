/*
 * Returns a node's OuterHtml verbatim, markup included; it registers no tag, so it applies only
 * where other code selects it.
 */
using System;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    public class PassThrough : ConverterBase
    {
        public PassThrough(Converter converter) : base(converter)
        {
        }

        public override string Convert(HtmlNode node)
        {
            return node.OuterHtml;
        }
    }
}
