/*
 * Wraps the trimmed converted content of a strike element in hyphens, so " old " becomes "-old-".
 */
using System;
using System.Linq;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    public class Strike : ConverterBase
    {
        private const string STRIKE_TAG_NAME = "strike";

        public Strike(Converter converter) : base(converter)
        {
            Converter.Register(STRIKE_TAG_NAME, this);
        }

        public override string Convert(HtmlNode node)
        {
            var ret = TreatChildren(node);

            // Whitespace-only content, and a strike nested in another strike, come back unchanged,
            // so only the outermost one adds hyphens.
            if (string.IsNullOrEmpty(ret.Trim()) || AlreadyStrike(node))
            {
                return ret;
            }

            return "-" + ret.Trim() + "-";
        }

        private bool AlreadyStrike(HtmlNode node)
        {
            return node.Ancestors(STRIKE_TAG_NAME).Any();
        }
    }
}
