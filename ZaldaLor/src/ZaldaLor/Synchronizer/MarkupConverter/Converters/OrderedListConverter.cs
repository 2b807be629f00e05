/*
 * Renders an ol element, including nested ones, as lines prefixed with one # per nesting level.
 * All recursive ConvertOl calls write into one shared StringBuilder, so output keeps document
 * order.
 */
using System;
using System.Text;
using ZaldaLor.Synchronizer.Extensions;
using LanguageExt;
using HtmlAgilityPack;
using Environment = System.Environment;
using System.Linq;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    public class OrderedListConverter : ConverterBase
    {
        public const string TAG_NAME = "ol";

        public OrderedListConverter(Converter converter) : base(converter)
        {
            Converter.Register(TAG_NAME, this);
        }

        public override string Convert(HtmlNode node)
        {
            var sb = new StringBuilder();
            ConvertOl(node, string.Empty, sb);
            return sb.ToString();
        }

        private void ConvertOl(HtmlNode node, string markdownOlSignPrefix, StringBuilder sb)
        {
            // The prefix grows with each recursion level: items of a top-level list get "#", and
            // items of an ol directly inside it get "##".
            markdownOlSignPrefix += "#";
            foreach (var child in node.ChildNodes)
            {
                if (child.IsNodeListAndSynchronizedFromJiraRenderedValue(TAG_NAME))
                {
                    // Items flagged by IsNodeListAndSynchronizedFromJiraRenderedValue go to
                    // ConvertItemWithNestedLists, which calls back into ConvertOl with the current
                    // prefix for nested lists.
                    ConvertItemWithNestedLists(child, TAG_NAME, markdownOlSignPrefix, sb, nested => ConvertOl(nested, markdownOlSignPrefix, sb));
                }
                else if (child.Name != TAG_NAME)
                {
                    // When the ol sits inside a ul, each item is prefixed "*#" and written even if
                    // empty; otherwise items with empty inner HTML are skipped.
                    if (node.ParentNode.Name == "ul")
                    {
                        sb.AppendWithNewLineCharacter("*" + markdownOlSignPrefix + " " + Treat(child));
                    }
                    else if (child.HasEmptyInnerHtml() == false)
                    {
                        sb.AppendWithNewLineCharacter(markdownOlSignPrefix + " " + Treat(child));
                    }
                }
                else
                {
                    ConvertOl(child, markdownOlSignPrefix, sb);
                }
            }
        }
    }
}
