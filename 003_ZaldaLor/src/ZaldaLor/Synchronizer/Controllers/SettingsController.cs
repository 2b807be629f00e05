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
using ZaldaLor.Synchronizer.Services.Workers;
using ZaldaLor.Synchronizer.Tfs4jira2;
using ZaldaLor.Synchronizer.Tfs4jira2.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using ZaldaLor.Synchronizer.Utils;
using LanguageExt;
using static LanguageExt.Prelude;

namespace ZaldaLor.Synchronizer.Controllers
{
    public class SettingsController : BaseController
    {
        public SettingsController(IApplicationSettingsService applicationSettingsService) : base(applicationSettingsService)
        {
        }

        [CustomAuthorize]
        public ActionResult Index()
        {
            CustomAuthorize.SetViewBag(ViewBag, HttpContext);
            return View("Index");
        }
    }
}
