/*
 * Builds the HTTP body for a batch: serializes it, gzip-compresses the UTF-8 text into a byte
 * array, and labels the content with a gzip Content-Encoding and the serializer's media type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using ZaldaLor.Synchronizer.Analytics.Events;

namespace ZaldaLor.Synchronizer.Analytics
{
    internal class AnalyticsEventCompressedContentFactory : IAnalyticsEventContentFactory
    {
        private const string CONTENT_ENCODING = "gzip";

        private readonly IAnalyticsEventSerializer serializer;

        public AnalyticsEventCompressedContentFactory(IAnalyticsEventSerializer serializer)
        {
            this.serializer = serializer;
        }

        public HttpContent Create(IReadOnlyCollection<AnalyticsEvent> analyticsEventBatch)
        {
            // ToArray runs on a MemoryStream already closed by the using blocks below;
            // MemoryStream.ToArray still returns the buffered bytes after closing.
            return new ByteArrayContent(CompressSerializedObjectToStream(serializer.Serialize(analyticsEventBatch)).ToArray())
            {
                Headers =
                {
                    ContentEncoding = { CONTENT_ENCODING },
                    ContentType = new MediaTypeHeaderValue(serializer.MediaType)
                }
            };
        }

        private static MemoryStream CompressSerializedObjectToStream(string serializedAnalyticsEvent)
        {
            using (var compressedStream = new MemoryStream())
            {
                using (var originalStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(serializedAnalyticsEvent)))
                using (var gzipStream = new GZipStream(compressedStream, CompressionLevel.Optimal))
                {
                    // Leaving this using block disposes the GZipStream, which writes the final
                    // compressed block and gzip trailer into compressedStream before its bytes are
                    // read; it also closes compressedStream.
                    originalStream.CopyTo(gzipStream);
                }

                return compressedStream;
            }
        }
    }
}
