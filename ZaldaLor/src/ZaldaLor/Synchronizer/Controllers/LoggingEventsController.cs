/*
 * Backs the logging events page: Index renders the view, and GetLoggingEvents returns the stored
 * events as JSON rows, newest first. The two delete actions remove one event or several by id,
 * then report the removal to the mail notifications analytics service. The JSON actions use
 * CustomAuthorizeForJson, and the delete actions accept POST only.
 */
using System.Linq;
using System.Web.Mvc;
using ZaldaLor.Synchronizer.Security;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Services.Analytics;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;

namespace ZaldaLor.Synchronizer.Controllers
{
    public class LoggingEventsController : BaseController
    {
        private readonly LoggingEventRepository loggingEventRepository;
        private readonly MailNotificationsAnalyticsService mailNotificationsAnalyticsService;

        public LoggingEventsController(IApplicationSettingsService applicationSettingsService,
            LoggingEventRepository loggingEventRepository,
            MailNotificationsAnalyticsService mailNotificationsAnalyticsService) : base(applicationSettingsService)
        {
            this.loggingEventRepository = loggingEventRepository;
            this.mailNotificationsAnalyticsService = mailNotificationsAnalyticsService;
        }

        [CustomAuthorize]
        public ActionResult Index()
        {
            CustomAuthorize.SetViewBag(ViewBag, HttpContext);
            return View("Index");
        }

        [CustomAuthorizeForJson]
        public JsonResult GetLoggingEvents()
        {
            // Rows are sorted by last occurrence, most recent first. Dates become text in the form
            // year-month-day hours:minutes:seconds on a 24-hour clock. The Select is deferred and
            // runs only when the JSON result is serialized.
            var loggingEvents = loggingEventRepository.GetLoggingEventEntities()
                .OrderByDescending(loggingEvent => loggingEvent.LastOccurenceTimeUtc)
                .Select(loggingEvent => new
                {
                    loggingEvent.Id,
                    loggingEvent.EventLevel,
                    loggingEvent.Message,
                    loggingEvent.MergedEventsCount,
                    FirstOccurenceTime = loggingEvent.FirstOccurenceTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    LastOccurenceTime = loggingEvent.LastOccurenceTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    loggingEvent.IsSent
                });
            // AllowGet is required here because MVC refuses to send JSON in answer to a GET
            // request by default.
            return Json(new { success = true, rows = loggingEvents }, JsonRequestBehavior.AllowGet);
        }

        [CustomAuthorizeForJson]
        [HttpPost]
        public JsonResult DeleteLoggingEvent(int id)
        {
            loggingEventRepository.DeleteLoggingEvent(id);
            // Analytics is recorded only after the repository call returns. A failed delete
            // therefore leaves no analytics entry and falls through to BaseController.OnException.
            mailNotificationsAnalyticsService.LoggingEventsRemovedOne();
            return Json(new { success = true });
        }

        [CustomAuthorizeForJson]
        [HttpPost]
        public JsonResult DeleteLoggingEvents(int[] ids)
        {
            loggingEventRepository.DeleteLoggingEvents(ids);
            mailNotificationsAnalyticsService.LoggingEventsRemovedMany();
            return Json(new { success = true });
        }
    }
}
