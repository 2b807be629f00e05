using System.Linq;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    /// <summary>
    /// Base of the tag converters: each one is created with the converter it registers its tags
    /// on, and converts the children of a node through the converters registered for them.
    /// </summary>
    public abstract class ConverterBase : IConverter
    {
        protected ConverterBase(Converter converter)
        {
            Converter = converter;
        }

        protected Converter Converter { get; }

        public abstract string Convert(HtmlNode node);

        protected string TreatChildren(HtmlNode node)
        {
            return string.Concat(node.ChildNodes.Select(Treat));
        }

        protected string Treat(HtmlNode node)
        {
            return Converter.Lookup(node.Name).Convert(node);
        }

        protected string ExtractTitle(HtmlNode node)
        {
            return node.GetAttributeValue("title", string.Empty);
        }
    }
}
