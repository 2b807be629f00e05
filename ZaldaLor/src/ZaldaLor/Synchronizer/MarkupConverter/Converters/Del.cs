/*
 * Wraps the converted content of a del element in hyphens, the strikethrough markup, so " gone "
 * becomes "-gone-".
 */
using System.Linq;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    public class Del : ConverterBase
    {
        public Del(Converter converter) : base(converter)
        {
            Converter.Register("del", this);
        }

        public override string Convert(HtmlNode node)
        {
            string ret = TreatChildren(node);
            // Whitespace-only content, and a del nested in another del, are returned unchanged, so
            // only the outer del adds hyphens.
            if (string.IsNullOrEmpty(ret.Trim()) || AlreadyItalic(node)) return ret;
            return "-" + ret.Trim() + "-";
        }

        private bool AlreadyItalic(HtmlNode node)
        {
            return node.Ancestors("del").Count() > 0;
        }
    }
}
