/*
 * Serves the migration page to authorized users: it fills the ViewBag through
 * CustomAuthorize.SetViewBag and renders the Index view, with no data of its own.
 */
using System.Web.Mvc;
using ZaldaLor.Synchronizer.Security;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Controllers
{
    public class MigrationController : BaseController
    {
        public MigrationController(IApplicationSettingsService applicationSettingsService) : base(applicationSettingsService)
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
