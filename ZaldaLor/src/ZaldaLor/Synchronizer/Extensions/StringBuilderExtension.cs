/*
 * Appends the value followed by a line-feed character only, not Environment.NewLine, and returns
 * the same builder so calls can chain.
 */
using System.Text;

namespace ZaldaLor.Synchronizer.Extensions
{
    public static class StringBuilderExtension
    {
        public static StringBuilder AppendWithNewLineCharacter(this StringBuilder sb, string value)
        {
            sb.Append(value);
            sb.Append("\n");

            return sb;
        }
    }
}
