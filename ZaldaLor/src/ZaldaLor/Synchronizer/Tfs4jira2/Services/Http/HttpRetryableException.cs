/*
 * Exception that carries an optional HTTP status code along with the message and inner exception.
 */
using System;
using System.Net;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.Http
{
    public class HttpRetryableException : Exception
    {
        private readonly HttpStatusCode? statusCode;
        
        public HttpRetryableException(string message, HttpStatusCode? statusCode, Exception innerException) : 
            base(message, innerException)
        {
            this.statusCode = statusCode;
        }

        public override string ToString()
        {
            if (statusCode is null)
            {
                return base.ToString();
            }

            // With a code, ToString leaves out the stack trace and inner exception, giving for
            // example "Timeout. Status code: ServiceUnavailable".
            return $"{Message}. Status code: {statusCode}";
        }
    }
}
