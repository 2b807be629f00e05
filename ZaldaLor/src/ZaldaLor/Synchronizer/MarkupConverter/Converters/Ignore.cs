/*
 * Suppresses colgroup, col, style and script elements entirely: it returns an empty string without
 * visiting children, so their text never reaches the output.
 */
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    public class Ignore : ConverterBase
    {
        public Ignore(Converter converter) : base(converter)
        {
            Converter.Register("colgroup", this);
            Converter.Register("col", this);
            Converter.Register("style", this);
            Converter.Register("script", this);
        }

        public override string Convert(HtmlNode node)
        {
            return "";
        }
    }
}
