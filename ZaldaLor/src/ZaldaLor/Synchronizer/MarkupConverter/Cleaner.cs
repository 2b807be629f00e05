/*
 * Normalizes HTML text before conversion. PreTidy runs three passes in turn: it strips whitespace
 * around list tags, then deletes each newline that is directly followed by a tab, then turns every
 * Unicode space separator into a plain space.
 */
using System;
using System.Text.RegularExpressions;
using System.Text;
using System.Globalization;

namespace ZaldaLor.Synchronizer.MarkupConverter
{
    public class Cleaner
    {
        private string CleanTagBorders(string content)
        {
            return content.Replace("\n\t", "").Replace(Environment.NewLine + "\t", "");
        }

        private string RemoveWhiteSpacesBetweenUlAndOlTags(string content)
        {
            foreach (var tag in new[] { "ul", "ol" })
            {
                // Example: "a \n <ul>\n <li>" becomes "a<ul><li>". Only tags written exactly as
                // <ul>, </ul>, <ol> or </ol> match, so a tag with attributes keeps its surrounding
                // whitespace.
                content = Regex.Replace(content, @"\s*<"+tag+@">\s*", "<"+tag+">");
                content = Regex.Replace(content, @"\s*</"+tag+@">\s*", "</"+tag+">");
            }
            return content;
        }

        private string ReplaceNotSupportedSpaceCharacters(string content)
        {
            var builder = new StringBuilder();
            foreach (var chr in content)
            {
                // Space separators include the no-break space U+00A0. Each character maps to
                // exactly one character, so the string keeps its length.
                if (CharUnicodeInfo.GetUnicodeCategory(chr) == UnicodeCategory.SpaceSeparator)
                {
                    builder.Append(' ');
                }
                else
                {
                    builder.Append(chr);
                }
            }
            return builder.ToString();
        }

        public string PreTidy(string content)
        {
            string result = RemoveWhiteSpacesBetweenUlAndOlTags(content);
            result = CleanTagBorders(result);
            result = ReplaceNotSupportedSpaceCharacters(result);
            return result;
        }
    }
}
