/*
 * Runs health checks of synchronization profiles and serves the mappings links page. The GET check
 * loads a stored profile by GUID and checks it with its saved TFS credentials. The POST check
 * starts from the stored profile or an empty one, then lays posted form fields over the Jira
 * settings and the TFS credentials, so unsaved edits can be tested. A stored password is reused
 * only while its URL is unchanged.
 */
using System;
using System.Net;
using System.Reactive.Linq;
using System.Web;
using System.Web.Mvc;
using log4net;
using ZaldaLor.Synchronizer.Connectors.Jira;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Security;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using ZaldaLor.Synchronizer.Utils;

namespace ZaldaLor.Synchronizer.Controllers {
	public class ProfilesController: BaseController {
		private static readonly ILog Log = LogManager.GetLogger ( typeof (ProfilesController) );
		private readonly ISyncProfileService syncProfileService;
		private readonly ProfileHealth profileHealth;

		public ProfilesController(
			ISyncProfileService syncProfileService,
			ProfileHealth profileHealth,
			IApplicationSettingsService applicationSettingsService) : base ( applicationSettingsService ) { 
			this.syncProfileService = syncProfileService ?? throw new System.ArgumentNullException(nameof(syncProfileService));
			this.profileHealth = profileHealth ?? throw new System.ArgumentNullException(nameof(profileHealth));
		}

		[HttpGet]
		public JsonResult HealthCheck ( string guid )
		{
			// new Guid throws for a null or malformed string, so only a well-formed GUID reaches
			// the lookup. An unknown GUID gets a 404 JSON message.
			var syncProfile = this.syncProfileService.Get ( new Guid ( guid ) );

			if( syncProfile == null ) {
				// TrySkipIisCustomErrors keeps IIS from replacing this 404 body with its own error
				// page.
				Response.TrySkipIisCustomErrors = true;
				Response.StatusCode = (int) HttpStatusCode.NotFound; // 404
				return Json ( new ResponseMessage<string> ( "Profile not found : " + guid ), JsonRequestBehavior.AllowGet );
			}

			var synchronizationProfileHealth = new SynchronizationProfile ( syncProfile );
			var healthCheckResults = this.profileHealth.Check ( synchronizationProfileHealth, synchronizationProfileHealth.TfsCredentials );
			return Json ( healthCheckResults, JsonRequestBehavior.AllowGet );
		}


		[HttpPost]
        [ActionName("HealthCheck")]
		public JsonResult HealthCheckPost ( string guid )
		{
			SynchronizationProfile synchronizationProfile;

			// With no guid, the check starts from an empty SyncProfile and relies entirely on the
			// posted form values.
			if( guid != null ) {
				var syncProfile = this.syncProfileService.Get ( new Guid ( guid ) );

				if( syncProfile == null ) {
					Response.TrySkipIisCustomErrors = true;
					Response.StatusCode = (int) HttpStatusCode.NotFound; // 404
					return Json ( new ResponseMessage<string> ( "Profile not found : " + guid ), JsonRequestBehavior.AllowGet );
				}

				try {
					synchronizationProfile = new SynchronizationProfile ( syncProfile );
				} catch( PasswordDecodeException pd ) {
					Log.Error ( "Problem while deciphering password, please update passwords manually.",
						pd );
					// If the stored password cannot be deciphered, the error is logged and the
					// check continues from an empty profile, so only posted values count.
					synchronizationProfile = new SynchronizationProfile ( new SyncProfile () );
				}
			} else {
				synchronizationProfile = new SynchronizationProfile ( new SyncProfile () );
			}

			OverrideProfileValues ( synchronizationProfile );

			var tfsCredentials = CreateOverwrittenTfsCredentials ( synchronizationProfile );
			var healthCheckResults = this.profileHealth.Check ( synchronizationProfile, tfsCredentials );
			return Json ( healthCheckResults );
		}

		[HttpGet]
        [ActionName("MappingsLinks")]
		public ActionResult MappingsLinks ( string guid )
		{
			CustomAuthorize.SetViewBag ( ViewBag, HttpContext );
			ViewData[ "Guid" ] = guid;
			return View ( "MappingsLinks" );
		}

		private void OverrideProfileValues ( SynchronizationProfile synchronizationProfile )
		{
			// Request.Unvalidated is read for passwords so that characters such as '<' do not trip
			// ASP.NET request validation. The other fields go through the validated Form.
			var form = Request.Form;
			var unvalidatedForm = Request.Unvalidated.Form;
			var storedJiraUrl = synchronizationProfile.JiraUrl;

			// A posted field overrides the stored value even when it is an empty string; only an
			// absent field keeps the stored value.
			if( form[ "JiraUrl" ] != null )
				synchronizationProfile.JiraUrl = form[ "JiraUrl" ];

			if( form[ "JiraUser" ] != null )
				synchronizationProfile.JiraUser = form[ "JiraUser" ];

			// A blank posted password keeps the stored one only while the Jira URL is unchanged.
			// For example, stored URL A with posted URL B and no password gives an empty password,
			// so the stored password is not sent to another server.
			if (!string.IsNullOrEmpty(unvalidatedForm["JiraPassword"]))
				synchronizationProfile.JiraPassword = unvalidatedForm[ "JiraPassword" ];
			else if( synchronizationProfile.JiraUrl != storedJiraUrl )
				synchronizationProfile.JiraPassword = string.Empty;

			if( form[ "JiraProject" ] != null )
				synchronizationProfile.JiraProject = form[ "JiraProject" ];
		}

		private TfsCredentials CreateOverwrittenTfsCredentials ( SynchronizationProfile synchronizationProfile )
		{
			var form = Request.Form;
			var unvalidatedForm = Request.Unvalidated.Form;

			// bool.Parse accepts only true or false, case-insensitively, and throws
			// FormatException for any other posted text.
			var isCloud = form["TfsIsCloud"] == null ? synchronizationProfile.TfsIsCloud : bool.Parse(form[ "TfsIsCloud" ]);

			// The password follows the Jira rule: a non-empty posted TfsPassword wins. Otherwise
			// the stored password is kept only if the effective URL (posted TfsUrl, or the stored
			// one when absent) equals the stored TfsUrl; if not, it is empty.
			return new TfsCredentials (
				isCloud,
				form[ "TfsUrl" ] ?? synchronizationProfile.TfsUrl,
				form[ "TfsUser" ] ?? synchronizationProfile.TfsUser,
				form[ "TfsDomain" ] ?? synchronizationProfile.TfsDomain,
				string.IsNullOrEmpty ( unvalidatedForm[ "TfsPassword" ] ) ? ( ( form[ "TfsUrl" ] ?? synchronizationProfile.TfsUrl ) == synchronizationProfile.TfsUrl ? synchronizationProfile.TfsPassword : string.Empty ) : unvalidatedForm[ "TfsPassword" ],
				form[ "TfsCollection" ] ?? synchronizationProfile.TfsCollection
			);
		}
	}
}
