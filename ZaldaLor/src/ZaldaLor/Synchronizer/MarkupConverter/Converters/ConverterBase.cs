using System.Linq;
using System.Text;
using HtmlAgilityPack;
using ZaldaLor.Synchronizer.Extensions;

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

        /// <summary>
        /// Writes a list item that holds nested lists of tagName: the inline children before, between
        /// and after them make one prefixed line each, written when not blank, and each nested list
        /// goes to convertNested.
        /// </summary>
        protected void ConvertItemWithNestedLists(HtmlNode item, string tagName, string prefix, StringBuilder sb, System.Action<HtmlNode> convertNested)
        {
            var inlineContent = new StringBuilder();
            void WriteInlineContent()
            {
                if (!string.IsNullOrWhiteSpace(inlineContent.ToString()))
                {
                    sb.AppendWithNewLineCharacter(prefix + " " + inlineContent);
                }
                inlineContent.Clear();
            }

            foreach (var itemChild in item.ChildNodes)
            {
                if (itemChild.Name != tagName)
                {
                    inlineContent.Append(Treat(itemChild));
                    continue;
                }

                WriteInlineContent();
                convertNested(itemChild);
            }
            WriteInlineContent();
        }

        protected string ExtractTitle(HtmlNode node)
        {
            return node.GetAttributeValue("title", string.Empty);
        }
    }
}
