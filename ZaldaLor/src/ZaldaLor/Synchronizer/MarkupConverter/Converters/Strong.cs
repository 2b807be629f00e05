/*
 * Marks strong and b content bold with asterisks, unless it is nested inside another strong or b.
 */
using System.Linq;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    public class Strong : ConverterBase
    {
        public Strong(Converter converter) : base(converter)
        {
            Converter.Register("strong", this);
            Converter.Register("b", this);
        }

        public override string Convert(HtmlNode node)
        {
            string ret = TreatChildren(node);

            if (string.IsNullOrEmpty(ret.Trim()) || AlreadyBold(node)) return ret;

            var trimmed = ret.Trim();
            var replaced = "*" + trimmed + "*";
            // Replacing the trimmed text inside the original keeps the surrounding whitespace, so
            // " bold " becomes " *bold* " and the word stays separated from its neighbours.
            return ret.Replace(trimmed, replaced);
        }

        private bool AlreadyBold(HtmlNode node)
        {
            return node.Ancestors("strong").Count() > 0
                || node.Ancestors("b").Count() > 0;
        }
    }
}
