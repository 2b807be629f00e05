/*
 * Reads the rest of a stream as UTF-8 text; disposing the StreamReader also closes the stream that
 * was passed in.
 */
using System.IO;
using System.Text;
namespace ZaldaLor.Synchronizer.Helpers
{
    public static class StreamExtensions
    {
        public static string ReadToString(this Stream stream)
        {
            using (var sr = new StreamReader(stream, Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }
    }
}
