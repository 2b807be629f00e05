/*
 * Reports whether an HTTP exception's message contains the name of a status code, such as
 * NotFound.
 */
using System.Net;
using System.Net.Http;

namespace ZaldaLor.Synchronizer.Services.Exceptions
{
    public static class HttpRequestExceptionExtensions
    {
        public static bool FailedWithStatus(this HttpRequestException httpRequestException,
            HttpStatusCode httpStatusCode)
        {
            return httpRequestException.Message.Contains($"{httpStatusCode}");
        }
    }
}
