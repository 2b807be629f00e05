/*
 * Authorization attribute whose check passes every request, whatever the session or user holds.
 */
using System.Web;
using System.Web.Mvc;

namespace ZaldaLor.Synchronizer.Security
{
    public class LetMeInAttribute : AuthorizeAttribute
    {
        protected override bool AuthorizeCore(HttpContextBase httpContext)
        {
            return true;
        }
    }
}
