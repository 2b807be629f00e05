/*
 * String extensions. Chomp trims surrounding whitespace. ReadLines yields each line one at a time,
 * splitting on \n, \r or \r\n, without the line terminators.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZaldaLor.Synchronizer.MarkupConverter
{
    public static class StringUtils
    {
        public static string  Chomp(this string content)
        {
            content = content.Trim();
            content = content.TrimEnd(new char[] { '\r', '\n' });
            return content;
        }

        public static IEnumerable<string> ReadLines(this string content)
        {
            // The reader is disposed when enumeration ends or is abandoned. Null content throws
            // ArgumentNullException on the first enumeration, not when ReadLines is called.
            using (var sr = new StringReader(content))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    yield return line;
                }
            }
        }
    }
}
