/*
 * Renders a ul element as a list whose bullet is "*" repeated once per nesting level. ConvertUl
 * walks the children and writes into one shared StringBuilder. Items handled by
 * ConvertItemWithNestedLists recurse one level deeper for their inner lists, and an ol child is
 * handed to Treat whole. Other non-empty children become one bullet line each, and a directly
 * nested ul recurses one level deeper.
 */
using System;
using System.Linq;
using HtmlAgilityPack;
using ZaldaLor.Synchronizer.Extensions;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    public  class UnorderedListConverter:ConverterBase
    {
        
 
        public const string TAG_NAME = "ul";
        public const string MARKDOWN_UL_SIGN = "*";

     
        public UnorderedListConverter(Converter converter) : base(converter)
        {
            Converter.Register(TAG_NAME, this);
        }
        
        public override string Convert(HtmlNode node)
        {

            var sb = new System.Text.StringBuilder();

            ConvertUl(node, string.Empty, sb);

            return sb.ToString();
        }

        private void ConvertUl(HtmlNode node, string markdownUlSignPrefix, System.Text.StringBuilder sb)
        {
            // The prefix grows by one sign on each entry, so the top level writes "*" and lists
            // nested one level write "**". Strings are immutable, so the caller's prefix is
            // unchanged.
            markdownUlSignPrefix += MARKDOWN_UL_SIGN;
            foreach (var childNode in node.ChildNodes)
            {
                if (childNode.IsNodeListAndSynchronizedFromJiraRenderedValue(TAG_NAME))
                {
                    // The item's inline text, then each nested ul one level deeper.
                    ConvertItemWithNestedLists(childNode, TAG_NAME, markdownUlSignPrefix, sb, nested => ConvertUl(nested, markdownUlSignPrefix, sb));
                    continue;
                }
                
                if (childNode.Name != TAG_NAME)
                {
                    if (childNode.Name == "ol")
                    {
                        // An ol is converted whole by Treat and appended with no bullet or line
                        // break of its own.
                        sb.Append(Treat(childNode));
                    } 
                    else if (!childNode.HasEmptyInnerHtml())
                    {
                        // Children that HasEmptyInnerHtml reports as empty produce no line. Others
                        // give lines such as "** text" at depth two.
                        sb.AppendWithNewLineCharacter($"{markdownUlSignPrefix} {Treat(childNode)}");
                    }
                    
                    continue;
                }

                ConvertUl(childNode, markdownUlSignPrefix, sb);
            }
        }
    }
}
