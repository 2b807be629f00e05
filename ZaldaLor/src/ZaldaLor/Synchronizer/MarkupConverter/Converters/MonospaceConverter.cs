/*
 * Wraps tt content in double braces, so " x " becomes "{{x}}", unless the content is
 * whitespace-only.
 */
using System.Linq;
using Environment = System.Environment;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    public class MonospaceConverter : ConverterBase
    {
        public MonospaceConverter(Converter converter) : base(converter)
        {
            Converter.Register("tt", this);
        }

        public override string Convert(HtmlNode node)
        {
            string ret = TreatChildren(node);
            if (string.IsNullOrEmpty(ret.Trim()) || AlreadyItalic(node)) return ret;
            return "{{" + ret.Trim() + "}}";
        }

        /// <summary>
        /// True when any i or em ancestor exists; tt content there is returned without braces.
        /// </summary>
        private bool AlreadyItalic(HtmlNode node)
        {
            return node.Ancestors("i").Count() > 0 || node.Ancestors("em").Count() > 0;
        }
    }
}
