/*
 * Manages the SMTP configuration used for mail notifications: it returns, saves and deletes it as
 * JSON and sends a test mail through it, recording each outcome with the mail notifications
 * analytics service. The repository hands the configuration back as a LanguageExt Option.
 * Responses that carry it pass through WithoutPassword, so the password is never sent back to the
 * browser.
 */
using System;
using System.Web;
using System.Web.Mvc;
using log4net;
using ZaldaLor.Synchronizer.Connectors;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Connectors.Jira;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Security;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Services.Analytics;
using ZaldaLor.Synchronizer.Services.Workers;
using ZaldaLor.Synchronizer.Tfs4jira2;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.MailNotifications;
using ZaldaLor.Synchronizer.Utils;
using LanguageExt;
using static LanguageExt.Prelude;

namespace ZaldaLor.Synchronizer.Controllers
{
    public class SettingsController : BaseController
    {
        private readonly SmtpConfigurationRepository smtpConfigurationRepository;
        private readonly MailNotificationsAnalyticsService mailNotificationsAnalyticsService;

        public SettingsController(IApplicationSettingsService applicationSettingsService,
            SmtpConfigurationRepository smtpConfigurationRepository,
            MailNotificationsAnalyticsService mailNotificationsAnalyticsService) : base(applicationSettingsService)
        {
            this.smtpConfigurationRepository = smtpConfigurationRepository;
            this.mailNotificationsAnalyticsService = mailNotificationsAnalyticsService;
        }

        [CustomAuthorize]
        public ActionResult Index()
        {
            CustomAuthorize.SetViewBag(ViewBag, HttpContext);
            return View("Index");
        }

        [CustomAuthorizeForJson]
        public JsonResult GetSmtpConfiguration()
        {
            // MatchUnsafe is used because the None branch returns null, which the safe Match does
            // not allow. When nothing is saved, the client receives configuration: null.
            return Json(new { success = true, configuration = smtpConfigurationRepository.Get().MatchUnsafe(WithoutPassword, () => null) },
                JsonRequestBehavior.AllowGet);
        }

        [CustomAuthorizeForJson]
        [HttpPost]
        public JsonResult SaveSmtpConfiguration(SmtpConfiguration configuration)
        {
            try
            {
                // This is read before Save, so the flag tells analytics whether a configuration
                // existed before this request.
                var isNew = smtpConfigurationRepository.Get().IsNone;
                var savedConfiguration = smtpConfigurationRepository.Save(configuration);
                mailNotificationsAnalyticsService.SmtpConfigurationSaved(isNew, savedConfiguration.IsEnabled);
                return Json(new { success = true, configuration = WithoutPassword(savedConfiguration) });
            }
            catch (ValidationException e)
            {
                // Only ValidationException becomes a failure response here; any other exception
                // reaches BaseController.OnException.
                return Json(new { success = false, message = e.Message });
            }
        }

        [CustomAuthorizeForJson]
        [HttpPost]
        public JsonResult DeleteSmtpConfiguration(int id)
        {
            try
            {
                smtpConfigurationRepository.Delete(id);
                mailNotificationsAnalyticsService.SmtpConfigurationDeleted();
                return Json(new { success = true });
            }
            catch (Exception e)
            {
                // Unlike the save action, any exception from the delete is returned as a failure
                // message, and no analytics event is recorded for it.
                return Json(new { success = false, message = e.Message });
            }
        }

        [CustomAuthorizeForJson]
        [HttpPost]
        public JsonResult SendTestMail()
        {
            var configuration = smtpConfigurationRepository.Get();
            // Without a saved configuration, no mail is attempted and no analytics event is sent.
            if (configuration.IsNone)
            {
                return Json(new { success = false, message = "Save the SMTP configuration first" });
            }

            try
            {
                // IfSome always runs here because None was handled above. An exception thrown by
                // the send lands in the catch below and is counted as a failed test.
                configuration.IfSome(smtpConfiguration => new Mail(smtpConfiguration).SendTest());
                mailNotificationsAnalyticsService.SmtpConfigurationTestSuccess();
                return Json(new { success = true });
            }
            catch (Exception e)
            {
                mailNotificationsAnalyticsService.SmtpConfigurationTestFailed();
                // When GetInnerException yields an exception other than e, its message is appended
                // to the outer message so the client sees both.
                var cause = e.GetInnerException();
                return Json(new { success = false, message = cause == e ? e.Message : $"{e.Message} {cause.Message}" });
            }
        }

        /// <summary>
        /// Projects every field the client needs except the password; the read and save responses
        /// both use it.
        /// </summary>
        private static object WithoutPassword(SmtpConfiguration configuration) => new
        {
            configuration.Id,
            configuration.Name,
            configuration.FromEmailAddress,
            configuration.ToEmailAddress,
            configuration.HostName,
            configuration.UserName,
            configuration.EmailSubjectPrefix,
            configuration.Port,
            configuration.UseSSL,
            configuration.TimeoutInSeconds,
            configuration.IsEnabled,
            configuration.SynchronizerUrl
        };
    }
}
