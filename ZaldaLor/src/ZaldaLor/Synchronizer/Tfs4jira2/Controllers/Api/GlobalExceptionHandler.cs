/*
 * Turns unhandled Web API exceptions into JSON error responses that carry a "message" property,
 * and logs each one at a level chosen by its status code. HandleAsync acts only when the exception
 * reached the top-level catch block, and it builds the response through the replaceable
 * CreateResponse delegate.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Results;
using log4net;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api
{
    public class GlobalExceptionHandler : IExceptionHandler
    {
        private static readonly ILog Log = log4net.LogManager.GetLogger(typeof(GlobalExceptionHandler));

        public delegate HttpResponseMessage CreateResponseDelegate(ExceptionHandlerContext context, HttpStatusCode code, object content);

        /// <summary>
        /// This is a public field, so callers can assign another factory; the default builds the
        /// response from the incoming request with the given status code and content.
        /// </summary>
        public CreateResponseDelegate CreateResponse = (context, code, content) => context.Request.CreateResponse(code, content);

        public Task HandleAsync(ExceptionHandlerContext context, CancellationToken cancellationToken)
        {
            if (ShouldHandle(context))
            {
                if (context.Exception is HttpException httpException)
                {
                    context.Result = new ResponseMessageResult(CreateResponse(context, httpException.StatusCode, new { message = httpException.Message }));
                    // For example, a 404 is at least 400, so it gets a warning plus a debug trace;
                    // a 503 is logged as an error; a code below 400 is logged only at debug level.
                    var httpExceptionStatusCode = (int)httpException.StatusCode;
                    if (httpExceptionStatusCode >= 500)
                    {
                        Log.Error(context.Exception.Message);
                        Log.Debug(context.Exception);
                    }
                    else if (httpExceptionStatusCode >= 400)
                    {
                        Log.Warn(context.Exception.Message);
                        Log.Debug(context.Exception);
                    }
                    else
                    {
                        Log.Debug(context.Exception.Message, context.Exception);
                    }
                }
                else
                {
                    // Any exception that is not an HttpException becomes a 500 that carries the
                    // exception's own message.
                    context.Result = new ResponseMessageResult(CreateResponse(context, HttpStatusCode.InternalServerError, new { message = context.Exception.Message }));
                    Log.Error(context.Exception.Message, context.Exception);
                }
            }

            return Task.FromResult(0);
        }

        private bool ShouldHandle(ExceptionHandlerContext context)
        {
            // Exceptions caught at other levels leave context.Result unset, so the framework keeps
            // its default handling for them.
            return context.ExceptionContext.CatchBlock.IsTopLevel;
        }
    }
}
