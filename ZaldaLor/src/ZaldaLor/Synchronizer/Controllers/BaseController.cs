/*
 * Base for the synchronizer's MVC controllers. It keeps the settings service for subclasses and
 * views. It logs every unhandled action exception with the request method and URL, then hands it
 * on to the default MVC handling.
 */
using System;
using System.Web.Mvc;
using log4net;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Controllers
{
    public class BaseController : Controller
    {
        protected readonly IApplicationSettingsService applicationSettingsService;

        public BaseController(IApplicationSettingsService applicationSettingsService)
        {
            this.applicationSettingsService = applicationSettingsService;
            ViewBag.isDebugMode = false;
            ViewBag.ApplicationSettingsService = applicationSettingsService;
        }

        protected override void OnException(ExceptionContext context)
        {
            try
            {
                var log = LogManager.GetLogger(context.Controller.GetType());
                log.Error(
                    $"Fatal error requesting {context.HttpContext.Request.HttpMethod} {context.HttpContext.Request.Url}",
                    context.Exception);
            }
            catch (Exception e)
            {
                // If logging itself fails, the reason is stored on the original exception's Data.
                // That way it survives into later handling instead of replacing that exception.
                context.Exception.Data["exception_logging_failure"] =
                    $"Failed to log exception due to {e.GetType().Name} ({e.Message})";
            }

            base.OnException(context);
        }
    }
}
