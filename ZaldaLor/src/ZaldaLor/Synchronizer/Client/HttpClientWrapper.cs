/*
 * Posts string bodies through one HttpClient held per instance. PostSync blocks on the result,
 * while PostAsync returns without waiting for the post. Because the obsolete attribute sets its
 * error flag, any code that references this type fails to compile.
 */
using log4net;
using System;
using System.Net.Http;

namespace ZaldaLor.Synchronizer.Client
{
    [Obsolete("Don't use HttpClientWrapper. Use HttpClient from HttpClientFactory. This method should be removed after 01 JUN 2020 if still not needed.", true)]
    public class HttpClientWrapper: IHttpClientWrapper
    {
        private readonly HttpClient httpClient = new HttpClient();
        private static readonly ILog Log = LogManager.GetLogger(typeof(HttpClientWrapper));

        
        public void PostAsync(string url, string data)
        {
            var httpcontent = new StringContent(data);
            httpClient.PostAsync(url, httpcontent);
        }

        public void PostSync(string url, string data)
        {
            var httpcontent = new StringContent(data);
            var response = httpClient.PostAsync(url, httpcontent).Result;
            

        }


    }
}
