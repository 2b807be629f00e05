/*
 * Contract for getting HttpClient instances for a base address and an authentication; the factory
 * itself is disposable.
 */
using System;
using System.Net.Http;

namespace ZaldaLor.Synchronizer.Common.Http
{
    public interface IHttpClientFactory : IDisposable
    {
        HttpClient Create(Uri baseAddress, IAuthentication authentication);

        HttpClient Create(string baseAddress, IAuthentication authentication);
    }
}
