/*
 * Uses the same session check, but a refused request gets a JSON body with a message property and
 * status 400, with GET allowed, instead of the base unauthorized result.
 */
using System.Web.Mvc;

namespace ZaldaLor.Synchronizer.Security
{
    public class CustomAuthorizeForJsonAttribute : CustomAuthorizeAttribute
    {
        protected override void HandleUnauthorizedRequest(AuthorizationContext filterContext)
        {
            var r = new JsonResult();
            const string message = "Unauthorized request - Please login and try again";
            r.Data = new { message };
            r.JsonRequestBehavior = JsonRequestBehavior.AllowGet;
            filterContext.Result = r;
            filterContext.HttpContext.Response.StatusCode = 400;
        }
    }
}
