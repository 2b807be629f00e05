using System.Linq;
using System.Net;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters.Steps
{
    /// <summary>
    /// Base of the test steps node converters: each one registers its tags on the steps converter
    /// it is created with and converts a node's children through the converters registered there.
    /// </summary>
    public abstract class StepsConverter : IConverter
    {
        protected StepsConverter(StepsToMarkupConverter toMarkdownConverter)
        {
            ToMarkdownConverter = toMarkdownConverter;
        }

        protected StepsToMarkupConverter ToMarkdownConverter { get; }

        public abstract string Convert(HtmlNode node);

        protected string TreatChildren(HtmlNode node)
        {
            // The children are copied first, as converters may add nodes to the tree they walk.
            return string.Concat(node.ChildNodes.ToList().Select(child => ToMarkdownConverter.Lookup(child.Name).Convert(child)));
        }

        protected string DecodeHtml(string html)
        {
            return WebUtility.HtmlDecode(html);
        }
    }
}
