/*
 * Turns a font element with a color attribute into {color:value}...{color} around its converted
 * children; without a color the children pass through, and other attributes are ignored.
 */
using System;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    public class Font : ConverterBase
    {
        public Font(Converter converter) : base(converter)
        {
            Converter.Register("font", this);
        }

        public override string Convert(HtmlNode node)
        {
            string text = TreatChildren(node);
            if (node.GetAttributeValue("color", "") != "")
            {
                return "{color:" + node.GetAttributeValue("color", "") + "}" + text + "{color}";
            }
            return text;
        }
    }
}
