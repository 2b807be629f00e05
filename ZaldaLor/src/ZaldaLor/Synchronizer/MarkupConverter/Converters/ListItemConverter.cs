/*
 * Converts an li to its children's converted text passed through StringUtils.Chomp; list prefixes
 * such as # are added by the enclosing list converter, not here.
 */
using System;
using LanguageExt;
using Environment = System.Environment;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    public class ListItemConverter : ConverterBase
    {
        public ListItemConverter(Converter converter) : base(converter)
        {
            Converter.Register("li", this);
        }

        public override string Convert(HtmlNode node)
        {
            var text = TreatChildren(node);
            return StringUtils.Chomp(text);
        }
    }
}
