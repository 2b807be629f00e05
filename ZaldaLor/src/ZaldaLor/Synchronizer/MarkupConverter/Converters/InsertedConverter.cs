/*
 * Strips ins elements down to their trimmed converted children, adding no markup. Whitespace-only
 * content, and an ins nested inside another ins, keep their untrimmed text.
 */
using System;
using System.Linq;
using Environment = System.Environment;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    public class InsertedConverter : ConverterBase
    {
        public InsertedConverter(Converter converter) : base(converter)
        {
            Converter.Register("ins", this);
        }

        public override string Convert(HtmlNode node)
        {
            string ret = TreatChildren(node);
            if (string.IsNullOrEmpty(ret.Trim()) || AlreadyIns(node)) return ret;
            return ret.Trim();
        }

        private bool AlreadyIns(HtmlNode node)
        {
            return node.Ancestors("ins").Count() > 0;
        }
    }
}
