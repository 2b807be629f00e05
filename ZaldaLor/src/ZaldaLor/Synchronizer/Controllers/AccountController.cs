/*
 * Handles sign-in, sign-out and API token creation for administrators, validating credentials
 * through the membership provider cast to IUserValidator. A successful POST LogOn sets the forms
 * authentication cookie and stores the user name in session under ClaimTypes.Name. ApiToken reads
 * that session value, so it only succeeds after such a login in the same session. LogOff removes
 * the session data and expires both the authentication and session cookies.
 */
using System;
using System.IdentityModel.Claims;
using System.Net.Http;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Security.MembershipProviders;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;

namespace ZaldaLor.Synchronizer.Controllers
{
    public class AccountController : BaseController
    {
        public const string Tfs4JirasyncIsadmin = "tfs4jirasync.isadmin";

        private readonly IApiAuthService apiAuthService;


        public AccountController(IApplicationSettingsService applicationSettingsService, IApiAuthService apiAuthService)
            :base(applicationSettingsService)
        {
            this.apiAuthService = apiAuthService;
        }


        public ActionResult LogOn()
        {
            object aclFile = (Membership.Provider as IUserValidator).GetHelpText();
            ViewBag.aclFile = aclFile;

            return View();
        }


        [HttpPost]
        public ActionResult LogOn(LogOnModel model, string returnUrl, CancellationToken cancellationToken)
        {
            if (Session == null)
            {
                ModelState.AddModelError("", "Cannot log in. Most probably you have session turned off in IIS configuration. See how to fix the problem: https://help.example/t4j/doc/sh/session-error");

                return View(model);
            }
            
            // The provider may not implement IUserValidator; a null validator skips validation and
            // redisplays the form.
            IUserValidator usrValidator = Membership.Provider as IUserValidator;

            object aclFile = usrValidator?.GetHelpText();
            ViewBag.aclFile = aclFile;

            if (!ModelState.IsValid || usrValidator == null)
            {
                return View(model);
            }

            bool isAdmin;
            bool signedIn = usrValidator.ValidateUserAndCheckIfAdmin(model.UserName, model.Domain, model.Password, out isAdmin);

            // The admin flag is written before the sign-in result is checked, so a failed attempt
            // still stores whatever value the validator set.
            if (HttpContext.Session != null)
            {
                HttpContext.Session.Add(AccountController.Tfs4JirasyncIsadmin, isAdmin);
            }

            if (!signedIn)
            {
                ModelState.AddModelError("", "The user name, domain or password provided is incorrect.");

                return View(model);
            }

            // Valid credentials alone are not enough; only users the validator marks as admin get
            // the auth cookie.
            if (!isAdmin)
            {
                ModelState.AddModelError("", "You are not allowed to log in.");

                return View(model);
            }

            FormsAuthentication.SetAuthCookie(model.UserName, model.RememberMe);

            Session[ClaimTypes.Name] = model.UserName;

            // Only single-slash local paths are followed: "/Tfs/Edit" redirects, while "/" alone,
            // "//host" or "/\\host" fall through to the Tfs Index page.
            if (Url.IsLocalUrl(returnUrl) && returnUrl.Length > 1 && returnUrl.StartsWith("/")
                && !returnUrl.StartsWith("//") && !returnUrl.StartsWith("/\\"))
            {
                return Redirect(returnUrl);
            }

            return RedirectToAction("Index", "Tfs");
        }


        public ActionResult LogOff()
        {
            // assuming only one user per browser/session is allowed.
            // otherwise one user logging out would log out all other users
            
            HttpContext.Session.Remove(AccountController.Tfs4JirasyncIsadmin);
            // Signing out and abandoning the session end the server side; the cookie clearing
            // below also tells the browser to drop its copies.
            FormsAuthentication.SignOut();
            Session.Abandon();

            ClearAuthenticationCookie();
            ClearSessionCookie();

            FormsAuthentication.RedirectToLoginPage();

            return Redirect("~/");
        }

        private void ClearSessionCookie()
        {
            ClearCookie("ASP.NET_SessionId");
        }

        private void ClearAuthenticationCookie()
        {
            ClearCookie(FormsAuthentication.FormsCookieName);
        }

        /// <summary>
        /// Sends an empty cookie with the same name and a past expiry, which makes the browser
        /// delete the existing one.
        /// </summary>
        private void ClearCookie(string name)
        {
            HttpCookie cookie = new HttpCookie(name, string.Empty);
            cookie.Expires = YearAgo;

            Response.Cookies.Add(cookie);
        }


        private DateTime YearAgo
        {
            // Local time a year back, which is far enough in the past to count as expired.
            get { return DateTime.Now.AddYears(-1); }
        }

        public ActionResult ApiToken()
        {
            // A missing session or missing name both yield null, which returns 401.
            var user = Session?[ClaimTypes.Name]?.ToString();
            
            if (user == null)
            {
                var msg = "Only logged in administrator can generate api token";
                return new HttpUnauthorizedResult(msg);
            }

            // The service builds the token from the request URL and the logged-in name, and the
            // raw token is returned as the response body.
            var token = apiAuthService.CreateToken(Request.Url, user);
            return Content(token);
        }

    }
}
