/*
 * Maps h1 to h6 onto heading markup, using the lowercased tag name as the prefix, so an h3 with
 * text Intro yields "h3. Intro" between newlines. Children are not trimmed.
 */
using System;
using Environment = System.Environment;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    public class HeadingConverter : ConverterBase
    {
        public HeadingConverter(Converter converter) : base(converter)
        {
            Converter.Register("h1", this);
            Converter.Register("h2", this);
            Converter.Register("h3", this);
            Converter.Register("h4", this);
            Converter.Register("h5", this);
            Converter.Register("h6", this);
        }

        public override string Convert(HtmlNode node)
        {
            string prefix = node.Name.ToLower() + ". ";
            return Environment.NewLine + prefix + TreatChildren(node) + Environment.NewLine;
        }
    }
}
