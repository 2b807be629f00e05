/*
 * Renders a code element as inline backtick code from its trimmed InnerText, so any markup nested
 * inside is flattened to plain text rather than converted.
 */
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    public class Code : ConverterBase
    {
        public Code(Converter converter) : base(converter)
        {
            Converter.Register("code", this);
        }

        public override string Convert(HtmlNode node)
        {
            return "`" + node.InnerText.Trim() + "`";
        }
    }
}
