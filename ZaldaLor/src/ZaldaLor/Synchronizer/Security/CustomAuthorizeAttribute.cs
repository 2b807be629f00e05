/*
 * Lets an MVC request through only when CustomAuthorize.HasAccess finds the session admin flag
 * true.
 */
using System.Web;
using System.Web.Mvc;

namespace ZaldaLor.Synchronizer.Security
{
    public class CustomAuthorizeAttribute : AuthorizeAttribute
    {
        protected override bool AuthorizeCore(HttpContextBase httpContext)
        {
            return CustomAuthorize.HasAccess(httpContext);
        }
    }
}
