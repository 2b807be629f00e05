/*
 * HttpException carries an HTTP status code as well as the usual message and inner exception, and
 * every constructor sets that code in the public, writable StatusCode field.
 * ConfigurationHttpException passes its arguments straight to the base class unchanged, so a catch
 * on the subtype can tell it apart from other HttpExceptions.
 */
using System;
using System.Net;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Exceptions
{
    public class ConfigurationHttpException : HttpException
    {
        public ConfigurationHttpException(HttpStatusCode statusCode) : base(statusCode)
        {
        }

        public ConfigurationHttpException(HttpStatusCode statusCode, string message) : base(statusCode, message)
        {
        }

        public ConfigurationHttpException(HttpStatusCode statusCode, string message, Exception innerException) : base(statusCode, message, innerException)
        {
        }
    }

    public class HttpException : Exception
    {
        public HttpStatusCode StatusCode;

        public HttpException(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
        }

        public HttpException(HttpStatusCode statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        public HttpException(HttpStatusCode statusCode, string message, Exception innerException) : base(message, innerException)
        {
            StatusCode = statusCode;
        }
    }
}
