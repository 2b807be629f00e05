/*
 * Converts any node to an empty string; it registers no tag itself, so it acts only where other
 * code hands it a node.
 */
using System;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    public class Drop : ConverterBase
    {
        public Drop(Converter converter) : base(converter)
        {
        }

        public override string Convert(HtmlNode node)
        {
            return "";
        }
    }
}
