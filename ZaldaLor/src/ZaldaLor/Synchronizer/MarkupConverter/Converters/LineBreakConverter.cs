/*
 * Turns br into a line break: a bare newline when the converter config is GitHub flavored,
 * otherwise two trailing spaces before the newline, the Markdown hard-break form.
 */
using HtmlAgilityPack;
using Environment = System.Environment;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    public class LineBreakConverter : ConverterBase
    {
        public LineBreakConverter(Converter converter) : base(converter)
        {
            Converter.Register("br", this);
        }

        public override string Convert(HtmlNode node)
        {
            if (Converter.Config.GithubFlavored)
            {
                return Environment.NewLine;
            }

            return "  " + Environment.NewLine;
        }
    }
}
