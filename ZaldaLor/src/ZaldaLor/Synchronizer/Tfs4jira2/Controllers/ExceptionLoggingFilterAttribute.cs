/*
 * Logs every exception that reaches this filter at Error level, under a logger for the
 * controller's type, along with the request method and URI. If logging itself throws, a note on
 * that failure is stored in the original exception's Data, and the base handler runs in both
 * cases.
 */
using System;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using log4net;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers
{
    public class ExceptionLoggingFilterAttribute : ExceptionFilterAttribute
    {
        public override void OnException(HttpActionExecutedContext context)
        {
            try
            {
                LogManager.GetLogger(context.ActionContext.ControllerContext.Controller.GetType()).Error($"Fatal error requesting {context.Request.Method} {context.Request.RequestUri}", context.Exception);
            }
            catch (Exception e)
            {
                context.Exception.Data["exception_logging_failure"] = $"Failed to log exception due to {e.GetType().Name} ({e.Message})";
            }

            base.OnException(context);
        }
    }
}
