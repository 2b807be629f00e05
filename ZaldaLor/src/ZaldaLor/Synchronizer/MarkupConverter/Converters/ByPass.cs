/*
 * Treats document, html, body and tbody nodes as transparent containers: their own tags produce
 * nothing, and the output is just the converted children joined by TreatChildren.
 */
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    public class ByPass : ConverterBase
    {
        public ByPass(Converter converter) : base(converter)
        {
            Converter.Register("#document", this);
            Converter.Register("html", this);
            Converter.Register("body", this);
            Converter.Register("tbody", this);
        }

        public override string Convert(HtmlNode node)
        {
            return TreatChildren(node);
        }
    }
}
