/*
 * Reads the admin flag stored in session under "tfs4jirasync.isadmin". Access is granted only when
 * the flag is present and true, and SetViewBag gives views the same answer as isAuthorized.
 */
using System.Web;
using System.Web.Mvc;
using log4net;

namespace ZaldaLor.Synchronizer.Security
{
    public class CustomAuthorize
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(CustomAuthorize));

        public static void SetViewBag(dynamic viewBag, HttpContextBase httpContext)
        {
            viewBag.isAuthorized = CustomAuthorize.HasAccess(httpContext);
        }
        
        public static bool HasAccess(HttpContextBase httpContext)
        {
            var isAdminInSession = httpContext.Session["tfs4jirasync.isadmin"];
            if (isAdminInSession == null)
                return false;
            return (bool)isAdminInSession;
        }
    }
}
