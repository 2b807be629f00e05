/*
 * Declares two string-posting methods; the obsolete attribute's error flag turns any reference to
 * this interface into a compile error.
 */
namespace ZaldaLor.Synchronizer.Client
{
    using System;

    [Obsolete("Don't use HttpClientWrapper. Use HttpClient from HttpClientFactory. This method should be removed after 01 JUN 2020 if still not needed.", true)]
    public interface IHttpClientWrapper
    {
        void PostAsync(string url, string data);
        void PostSync(string url, string data);
    }
}
