using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace ZaldaLor.Synchronizer.Services
{
    public static class FormUpload
    {
        /// <summary>
        /// prepareRequest runs before GetRequestStream because HttpWebRequest headers can no longer
        /// be changed once the request stream is opened; the caller receives the HttpWebResponse
        /// and must dispose it.
        /// </summary>
        public static HttpWebResponse multipartFormDataPost(string postUrl, Action<HttpWebRequest> prepareRequest, Dictionary<string, string> postParameters)
        {
            string formDataBoundary = NewDataBoundary();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(postUrl);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + formDataBoundary;

            prepareRequest(request);

            using (Stream formDataStream = request.GetRequestStream())
            {
                foreach (KeyValuePair<string, string> param in postParameters)
                {
                    if (postParameters[param.Key].StartsWith("file://"))
                    {
                        var filePath = postParameters[param.Key].Substring(7);
                        string fileName = Path.GetFileName(filePath);
                        string header = "--" + formDataBoundary + "\r\nContent-Disposition: form-data; name=\"" + param.Key +
                                        "\"; filename=\"" + (fileName ?? param.Key) + "\";\r\nContent-Type: " + MimeMapping.GetMimeMapping(fileName) + "\r\n\r\n";
                        formDataStream.Write(Encoding.UTF8.GetBytes(header), 0, Encoding.UTF8.GetByteCount(header));
                        byte[] buffer = new byte[2048];
                        var fs = new FileStream(filePath, FileMode.Open);
                        long pos = 0;
                        // Copies the file in 2048-byte chunks, adding each read count to pos until
                        // it reaches the file length.
                        while (pos < fs.Length)
                        {
                            int length = fs.Read(buffer, 0, buffer.Length);
                            if (length > 0)
                            {
                                formDataStream.Write(buffer, 0, length);
                            }
                            pos += length;
                        }
                        fs.Close();
                        formDataStream.Write(Encoding.UTF8.GetBytes("\r\n"), 0, 2);
                    }
                    else
                    {
                        string formData =
                            "--" + formDataBoundary + "\r\nContent-Disposition: form-data; name=\"" + param.Key + "\"\r\n\r\n" + param.Value +
                            "\r\n";
                        formDataStream.Write(Encoding.UTF8.GetBytes(formData), 0, Encoding.UTF8.GetByteCount(formData));
                    }
                }

                // Add the end of the request. Each part already ends with a newline
                string footer = "--" + formDataBoundary + "--\r\n";
                // The closing delimiter is the boundary followed by "--", marking that no parts
                // follow.
                byte[] footerBytes = Encoding.UTF8.GetBytes(footer);
                formDataStream.Write(footerBytes, 0, footerBytes.Length);

                formDataStream.Close();
            }

            return (request.GetResponse() as HttpWebResponse);
        }

        // Utility functions
        private static string NewDataBoundary()
        {
            Random rnd = new Random();
            string formDataBoundary = "";
            // Appends decimal Random.Next values until there are at least 15 digits, then keeps
            // the first 15; e.g. 1234567890 then 987654321 gives 19 digits, cut to
            // "123456789098765" before the dash prefix is added.
            while (formDataBoundary.Length < 15)
                formDataBoundary = formDataBoundary + rnd.Next();
            formDataBoundary = formDataBoundary.Substring(0, 15);

            formDataBoundary = "-----------------------------" + formDataBoundary;
            return formDataBoundary;
        }
    }
}
