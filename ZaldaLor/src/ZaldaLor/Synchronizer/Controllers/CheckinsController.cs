/*
 * Runs the admin pages and JSON endpoints for check-in scanning profiles, each of which links one
 * Jira URL to a set of TFS version-control or Git repositories. The profile and repository actions
 * read form fields, hand them to ICheckinsScanningService, and report the outcome as JSON with a
 * success flag and, on failure, an error message. The Fetch actions query a TFS server for
 * collections, projects and Git repositories while the form is being filled in, using the TFS
 * factories and the Git client. The LetMeIn actions pass the raw request and the crypto service to
 * the scanning service, and WithError turns their exceptions into HTTP 400 responses. Several
 * actions hold a manual database connection from DbConnectionPool in a using block while they call
 * the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using System.Web.Http;
using System.Threading.Tasks;
using System.Globalization;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using HtmlAgilityPack;
using log4net;
using LanguageExt.UnsafeValueAccess;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Connectors;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Security;
using ZaldaLor.Synchronizer.Helpers;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Domain.scan;
using System.Threading;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Models.Git;
using ZaldaLor.Synchronizer.Db;
using TeamProject = Microsoft.TeamFoundation.Core.WebApi.TeamProject;

namespace ZaldaLor.Synchronizer.Controllers {
	/// <summary>
	/// Configuration controller; the settings service passed in is only forwarded to
	/// BaseController.
	/// </summary>
	public class CheckinsController 
        : BaseController
    {
        /// <summary>
        /// Shared by all instances and used only for Debug entries about caught exceptions and an
        /// Info entry per rescan call.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(CheckinsController));

        /// <summary>
        /// Owns the storage and scanning logic for profiles; almost every action delegates to it
        /// and only shapes the request and response.
        /// </summary>
        private readonly ICheckinsScanningService _checkinsScanningService;
        /// <summary>
        /// Turns a profile password into the stored CryptoKey and is handed to the LetMeIn
        /// endpoints along with the request.
        /// </summary>
        private readonly ICryptoService _cryptoService;
	    private readonly ISyncProfileService _syncProfileService;
	    /// <summary>
	    /// This field and the two factories below are used only by the Fetch actions that populate
	    /// the TFS form.
	    /// </summary>
	    private readonly ITfsGitClient tfsGitClient;
	    private readonly TfsProjectsSourceFactory tfsProjectsSourceFactory;
	    private readonly TfsProjectCollectionSourceFactory tfsProjectCollectionSourceFactory;

		/// <summary>
		/// The first three dependencies are stored as given, while the last three are checked and
		/// throw ArgumentNullException when missing.
		/// </summary>
		public CheckinsController(ICheckinsScanningService checkinsScanningService,
                                  ICryptoService cryptoService,
                                  ISyncProfileService syncProfileService,
			IApplicationSettingsService applicationSettingsService,
			ITfsGitClient tfsGitClient,
			TfsProjectsSourceFactory tfsProjectsSourceFactory,
			TfsProjectCollectionSourceFactory tfsProjectCollectionSourceFactory) : base(applicationSettingsService)
		{
			_checkinsScanningService = checkinsScanningService;
            _cryptoService = cryptoService;
            _syncProfileService = syncProfileService;
	        this.tfsGitClient = tfsGitClient ?? throw new ArgumentNullException(nameof(tfsGitClient));
	        this.tfsProjectsSourceFactory = tfsProjectsSourceFactory ?? throw new ArgumentNullException(nameof(tfsProjectsSourceFactory));
	        this.tfsProjectCollectionSourceFactory = tfsProjectCollectionSourceFactory ?? throw new ArgumentNullException(nameof(tfsProjectsSourceFactory));
		}

        /// <summary>
        /// Serves three cases: a null id shows the profile list, "new" shows an empty Config form,
        /// and any other id loads that profile into the form.
        /// </summary>
        [CustomAuthorize]
	    public ActionResult Index(string id)
	    {
	        // The connection stays open for the service lookups made in this action and is
	        // disposed when the action returns.
	        using (DbConnectionPool.CreateManualConnection())
	        {
                ViewBag.DisplayBackButton = CustomAuthorize.HasAccess(HttpContext);

                if (id == null)
                {
                    return View("Index",
                        new CheckinsScanningProfileListViewModel()
                        {
                            ScanningProfiles = _checkinsScanningService.GetAll()
                        });
                }
                else
                {
                    // Optional query value that ties the form to a sync profile; when present it
                    // must parse as a Guid, otherwise the Guid constructor throws and nothing here
                    // catches it.
                    var syncProfileGuid = Request.Params["syncProfileGuid"];
                    SyncProfile syncProfile = syncProfileGuid != null ? _syncProfileService.Get(new Guid(syncProfileGuid)) : null;

                    CheckinsScanningProfileViewModel viewModel = new CheckinsScanningProfileViewModel() { SyncProfile = syncProfile };
                    // For "new", ScanningProfile stays null, so the Config view gets only the
                    // optional SyncProfile.
                    if (!id.Equals("new"))
                    {
                        viewModel.ScanningProfile = _checkinsScanningService.FindFor(id);
                        // An unknown id leaves the profile and both repository lists null instead
                        // of returning an error page.
                        if (viewModel.ScanningProfile != null) {
                            // Splits the profile's repositories by the GitRepo flag; both
                            // sequences are lazy Where queries and are only evaluated when the
                            // view enumerates them.
                            viewModel.GitRepositories = viewModel.ScanningProfile.RepoConfigs
                                .Where((TfsRepository repository) => repository.GitRepo);
                            viewModel.TfsRepositories = viewModel.ScanningProfile.RepoConfigs
                                .Where((TfsRepository repository) => !repository.GitRepo);
                        }
                    }

                    return View("Config", viewModel);
                }
	        }
	    }

        /// <summary>
        /// Resolves a Jira URL to a profile and redirects to Index, which keeps a single entry
        /// point for opening the Config form.
        /// </summary>
        [CustomAuthorize]
	    public ActionResult Config()
	    {
	        var jiraUrl = Request.Params["jiraUrl"];
	        var syncProfileGuid = Request.Params["syncProfileGuid"];

	        // Without a jiraUrl parameter no lookup happens and config stays null, so the redirect
	        // goes to the "new" form.
	        var config = jiraUrl != null ? _checkinsScanningService.FindForJiraUrl(jiraUrl) : null;
            if (config == null)
            {
                // Passes the Jira URL on as the "jiraurl" route value so the new-profile form can
                // be prefilled, together with the optional sync profile guid.
                return RedirectToAction("Index", new { id = "new", jiraurl = jiraUrl, syncProfileGuid = syncProfileGuid});
            }
            else
            {
                return RedirectToAction("Index",
                    new {id = config.Guid, syncProfileGuid = syncProfileGuid});
            }
	    }

        /// <summary>
        /// Creates a profile from the posted Jira URL and password and can then copy a repository
        /// definition from an existing sync profile into it.
        /// </summary>
        [CustomAuthorize]
	    public JsonResult AddNewConfig()
	    {
	        try
	        {
                // A trailing slash is removed before the duplicate lookup, so a URL typed with or
                // without one matches the same stored profile.
                var jiraUrl = Request.Form["jiraurl"].TrimEndingSlash();

                // The duplicate check comes before the emptiness checks below, so it also runs
                // against an empty URL.
                if (_checkinsScanningService.FindForJiraUrl(jiraUrl) != null)
                    return Json(new
                    {
                        success = false,
                        error = "Configuration with this Jira URL already exists"
                    });

	            // Read through Unvalidated so that ASP.NET request validation does not reject
	            // passwords containing characters such as '<'.
	            var password = Request.Unvalidated.Form["password"];

                if (string.IsNullOrEmpty(jiraUrl))
                {
                    // Exceptions thrown here reach the catch at the end and come back as
                    // success=false with this message.
                    throw new Exception("Jira URL must not be empty");
                }

                if (string.IsNullOrEmpty(password))
                {
                    throw new Exception("password must not be empty");
                }

                // Only the key derived from the password is placed on the config; the password
                // string itself is not assigned to it.
                var scanConfig = new JiraCheckinsScanConfig
                {
                    JiraUrl = jiraUrl,
                    CryptoKey = _cryptoService.GenerateKey(password, 16)
                };

                // Add returns the new profile's guid, which is used for the copy step and returned
                // to the caller.
                var guid = _checkinsScanningService.Add(scanConfig);

                var copySyncProfileMode = Request.Form["copySyncProfileMode"];
                var syncProfileGuid = Request.Form["syncProfileGuid"];

                // The copy is skipped when the mode is None or no sync profile was given; the
                // profile is created either way.
                if (copySyncProfileMode == CopySyncProfileMode.None.ToString() || string.IsNullOrEmpty(syncProfileGuid))
                {
                    return Json(new
                    {
                        success = true,
                        guid = guid
                    }, JsonRequestBehavior.AllowGet);
                }

                // Reads the stored profile back by its guid so the copy is attached to the
                // persisted entity.
                var scanningProfile = _checkinsScanningService.FindFor(guid.ToString());
                // Only the CopyAsGitRepository mode marks the copied repository as Git; any other
                // mode value except None copies it as a TFS version-control repository.
                var copyAsGitRepo = copySyncProfileMode.Equals(CopySyncProfileMode.CopyAsGitRepository.ToString());
                _checkinsScanningService.AddTfsRepoCopiedFrom(scanningProfile, _syncProfileService.Get(new Guid(syncProfileGuid)), copyAsGitRepo);

                return Json(new
                {
                    success = true,
                    guid = guid
                }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
	        {
	            return Json(new
	            {
	                success = false,
	                error = ex.Message
	            }, JsonRequestBehavior.AllowGet);
	        }
	    }

        /// <summary>
        /// Rebuilds the profile settings from the form and hands them to the service under the
        /// posted guid.
        /// </summary>
        [CustomAuthorize]
	    public JsonResult UpdateConfig()
	    {
	        try
	        {
	            // An empty password still reaches GenerateKey, and the flag passed to Update below
	            // tells the service whether a new password was actually supplied.
	            var password = Request.Unvalidated.Form["password"];

                var scanConfig = new JiraCheckinsScanConfig
                {
                    JiraUrl = Request.Form["jiraurl"].TrimEndingSlash(),
                    CryptoKey = _cryptoService.GenerateKey(password, 16)
                };

                // Unlike AddNewConfig, this check runs after the key has already been generated.
                if (string.IsNullOrEmpty(scanConfig.JiraUrl))
                {
                    throw new Exception("Jira URL must not be empty");
                }

                _checkinsScanningService.Update(Request.Form["guid"], scanConfig, !string.IsNullOrEmpty(password));

                return Json(new
	            {
	                success = true
	            }, JsonRequestBehavior.AllowGet);
	        }
	        catch (Exception ex)
	        {
	            return Json(new
	            {
	                success = false,
	                error = ex.Message
	            }, JsonRequestBehavior.AllowGet);
	        }
	    }

        /// <summary>
        /// Looks the profile up first so that an unknown guid produces the NotFound JSON, then
        /// removes it by the guid stored on the entity.
        /// </summary>
        [CustomAuthorize]
	    public JsonResult DeleteConfig()
	    {
	        try
	        {
	            var guid = Request.Form["guid"];
                var scanConfig = _checkinsScanningService.FindFor(guid);
                if (scanConfig == null)
                {
                    return NotFound(guid);
                }

                _checkinsScanningService.Remove(scanConfig.Guid);

	            return Json(new
	            {
	                success = true
	            }, JsonRequestBehavior.AllowGet);
	        }
	        catch (Exception ex)
	        {
	            return Json(new
	            {
	                success = false,
	                error = ex.Message
	            }, JsonRequestBehavior.AllowGet);
	        }
	    }

        /// <summary>
        /// Adds one repository, parsed from the form, to the profile whose guid is posted; the
        /// parsed repository is not validated here before it is handed to the service.
        /// </summary>
        [CustomAuthorize]
        public JsonResult AddNewTfsProfile()
        {
            try
            {
                var guid = Request.Form["guid"];

                var tfsRepo = ParseRepositoryFromRequest();
                _checkinsScanningService.AddTfsRepo(guid, tfsRepo);

                return Json(new
                {
                    success = true
                }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    success = false,
                    error = ex.Message
                }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// The repository to replace is identified by repoGuid, because ParseRepositoryFromRequest
        /// always gives the parsed object a fresh Guid.
        /// </summary>
        [CustomAuthorize]
        public JsonResult UpdateTfsProfile()
        {
            try
            {
                var guid = Request.Form["guid"];
                var repoGuid = Request.Form["repoGuid"];

                var tfsRepo = ParseRepositoryFromRequest();
                _checkinsScanningService.UpdateTfsRepo(guid, repoGuid, tfsRepo);

                return Json(new
                {
                    success = true
                }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    success = false,
                    error = ex.Message
                }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Tests settings that have not been saved yet; Validate and the connection test can both
        /// throw, and either exception is reported as the error text.
        /// </summary>
        [CustomAuthorize]
        public JsonResult TestNewTfsProfile()
        {
            try
            {
                var tfsRepo = ParseRepositoryFromRequest();
                tfsRepo.Validate();

                var info = _checkinsScanningService.TestTfsRepo(tfsRepo);

                return Json(new
                {
                    success = true,
                    info = info
                }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    success = false,
                    error = ex.Message
                }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Builds a TfsRepository from the posted TFS form fields; callers catch the exceptions it
        /// throws and report their messages.
        /// </summary>
        private TfsRepository ParseRepositoryFromRequest()
        {
            // TryParse fails on a missing, empty or non-numeric field, so all three numeric fields
            // are mandatory.
            if (!int.TryParse(Request.Form["tfsstartrev"], out int startRevision))
            {
                throw new Exception("Start revision should be a number.");
            }
            if (!int.TryParse(Request.Form["tfsscansize"], out int scanSize))
            {
                throw new Exception("Scan size should be a number.");
            }
            if (!int.TryParse(Request.Form["tfsmaxfiles"], out int maxFiles))
            {
                throw new Exception("Max files in changeset should be a number.");
            }

            // Only the exact lowercase string "true" enables the flag; "True" or "on" leave it
            // false, and the same comparison is used for tfsallrepo and tfshosted.
            var isGit = "true".Equals(Request.Form["git"]);
            var gitStartDate = Request.Form["gitstartdate"];
            
            var allRepositories = "true".Equals(Request.Form["tfsallrepo"]);
            
            // Text fields are trimmed, and a missing field makes Trim throw, which the caller
            // reports as an error.
            var tfsRepo = new TfsRepository
            {
                Guid = Guid.NewGuid(),
                Url = Request.Form["tfsurl"].Trim(),
                UserName = Request.Form["tfsuser"].Trim(),
                Password = Request.Unvalidated.Form["tfspassword"].Trim(),
                Domain = Request.Form["tfsdomain"].Trim(),
                Folder = string.IsNullOrWhiteSpace(Request.Form["tfsfolder"]) ? "$/" : Request.Form["tfsfolder"].Trim(),
                Collection = string.IsNullOrWhiteSpace(Request.Form["tfscoll"]) ? "DefaultCollection" : Request.Form["tfscoll"].Trim(),
                TfsProject = Request.Form["tfsproject"].Trim(),
                GitRepo = isGit,
                GitRepoName = isGit ? Request.Form["gitreponame"].Trim() : null,
                GitProject = isGit ? Request.Form["gitproject"].Trim() : null,
                StartRevision = startRevision,
                ScanSize = scanSize,
                MaxScannedFiles = maxFiles,
                AllRepositories = allRepositories,
                GitStartDate = !string.IsNullOrEmpty(gitStartDate)
                    ? DateTime.ParseExact(Request.Form["gitstartdate"], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture).ToUniversalTime()
                    : (DateTime?) null,
                HostedTfs = object.Equals(Request.Form["tfshosted"], "true")
            };
            
            return tfsRepo;
        }

        /// <summary>
        /// The profile lookup runs outside the try, and the service receives the whole request so
        /// it can pick the repository from its fields.
        /// </summary>
        [CustomAuthorize]
	    public JsonResult TestExistingTfsProfile()
        {
            var guid = Request.Form["guid"];
            var scanConfig = _checkinsScanningService.FindFor(guid);
            if (scanConfig == null)
            {
                return NotFound(guid);
            }

            try
            {
                var info = _checkinsScanningService.TestTfsRepo(scanConfig, Request);

                return Json(new
                {
                    success = true,
                    info = info
                }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    success = false,
                    error = ex.Message
                }, JsonRequestBehavior.AllowGet);
            }
        }
        
        /// <summary>
        /// Same lookup-then-act pattern as TestExistingTfsProfile; the service finds the repository
        /// to delete from the request.
        /// </summary>
        [CustomAuthorize]
        public JsonResult DeleteTfsProfile()
        {
            var guid = Request.Form["guid"];
            var scanConfig = _checkinsScanningService.FindFor(guid);
            if (scanConfig == null)
            {
                return NotFound(guid);
            }

            try
            {
                _checkinsScanningService.DeleteTfsRepo(scanConfig, Request);

                return Json(new
                {
                    success = true
                }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    success = false,
                    error = ex.Message
                }, JsonRequestBehavior.AllowGet);
            }
        }
        
        /// <summary>
        /// Switches scanning of one repository in a profile on or off.
        /// </summary>
        [CustomAuthorize]
        public JsonResult EnableDisableTfsProfile()
        {
            var guid = Request.Form["guid"];
            var repoGuid = Request.Form["repoGuid"];
            // Parsed before the try, so a missing or non-boolean value throws out of the action
            // instead of producing the JSON error; bool.Parse accepts "true" and "false" in any
            // letter case.
            var enabled = bool.Parse(Request.Form["enabled"]);
            
            var scanConfig = _checkinsScanningService.FindFor(guid);
            if (scanConfig == null)
            {
                return NotFound(guid);
            }

            try
            {
                _checkinsScanningService.SetTfsRepoEnabled(scanConfig, repoGuid, enabled);

                return Json(new
                {
                    success = true
                }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    success = false,
                    error = ex.Message
                }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Asks the service to clear a single repository of the profile, identified by repoGuid.
        /// </summary>
        [CustomAuthorize]
        public JsonResult ClearTfsProfile()
        {
            var guid = Request.Form["guid"];
            var repoGuid = Request.Form["repoGuid"];
            
            var scanConfig = _checkinsScanningService.FindFor(guid);
            if (scanConfig == null)
            {
                return NotFound(guid);
            }

            try
            {
                _checkinsScanningService.ClearTfsRepo(scanConfig, repoGuid);

                return Json(new
                {
                    success = true
                }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    success = false,
                    error = ex.Message
                }, JsonRequestBehavior.AllowGet);
            }
        }

	    /// <summary>
	    /// Shared not-found response; it is sent with HTTP 200 and puts the requested guid into the
	    /// message.
	    /// </summary>
	    private JsonResult NotFound(string guid)
	    {
	        return Json(new
	        {
	            success = false,
	            error = "Scan config for GUID=" + guid + " not found"
	        }, JsonRequestBehavior.AllowGet);
	    }

        /// <summary>
        /// LetMeIn endpoint whose parameters are all read by the service from the raw request.
        /// </summary>
        [LetMeIn]
	    public JsonResult GetIssueChangesets(CancellationToken cancellationToken)
	    {
	        using (DbConnectionPool.CreateManualConnection())
	        {
                return WithError(() =>
                {
                    // The task is waited on synchronously; ConfigureAwait(false) keeps its
                    // continuation off the ASP.NET request context, which that blocking wait
                    // holds.
                    var result = _checkinsScanningService
                        .GetChangesetsForIssues(Request, _cryptoService, cancellationToken)
                        .ConfigureAwait(false)
                        .GetAwaiter()
                        .GetResult();
                    return Json(result, JsonRequestBehavior.AllowGet);
                });
            }
	    }

        /// <summary>
        /// Same flow as GetIssueChangesets, but it calls the service method for associated
        /// changesets.
        /// </summary>
        [LetMeIn]
	    public JsonResult GetIssueAssociatedChangesets(CancellationToken cancellationToken)
	    {
	        using (DbConnectionPool.CreateManualConnection())
	        {
	            return WithError(() =>
	            {
	                var result = _checkinsScanningService
	                    .GetChangesetsAssociatedForIssues(Request, _cryptoService, cancellationToken)
	                    .ConfigureAwait(false)
	                    .GetAwaiter()
	                    .GetResult();
	                return Json(result, JsonRequestBehavior.AllowGet);
	            });
	        }
	    }

        /// <summary>
        /// Authorized variant that takes the Jira URL and issues explicitly instead of handing the
        /// service the raw request.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult GetIssueChangesetsAuthorized(CancellationToken cancellationToken)
        {
            var jiraUrl = Request["jiraurl"];
            if (jiraUrl == null)
            {
                return Json(new
                {
                    success = false,
                    error = "\"jiraurl\" parameter is required"
                }, JsonRequestBehavior.AllowGet);
            }

            var issues = Request["issues"];
            if (issues == null)
            {
                return Json(new
                {
                    success = false,
                    error = "\"issues\" parameter is required"
                }, JsonRequestBehavior.AllowGet);
            }

            // Only the exact string "true" selects associated changesets.
            var isAssociated = "true".Equals(Request["associated"]);

            // This call runs before the database connection is opened and outside WithError, so
            // only the serialization below is wrapped.
            var changesets = _checkinsScanningService
                .GetChangesetsForIssues(jiraUrl, issues, isAssociated, cancellationToken)
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();
            
            using (DbConnectionPool.CreateManualConnection())
            {
                return WithError(() =>
                {
                    return Json(changesets, JsonRequestBehavior.AllowGet);
                });
            }
        }

        /// <summary>
        /// Maps one changeset in one repository back to its Jira issues; all three parameters are
        /// required.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult GetChangesetIssuesAuthorized()
        {
            var jiraUrl = Request["jiraurl"];
            if (jiraUrl == null)
            {
                return Json(new
                {
                    success = false,
                    error = "\"jiraurl\" parameter is required"
                }, JsonRequestBehavior.AllowGet);
            }

            var repoGuidStr = Request["repoguid"];
            if (repoGuidStr == null)
            {
                return Json(new
                {
                    success = false,
                    error = "\"repoguid\" parameter is required. Retrieve it using \"GetRepositoriesAuthorized\" REST call."
                }, JsonRequestBehavior.AllowGet);
            }
            // A value that is not a valid Guid throws FormatException here, before WithError is
            // entered.
            var repoGuid = new Guid(repoGuidStr);
            
            var changeset = Request["changeset"];
            if (changeset == null)
            {
                return Json(new
                {
                    success = false,
                    error = "\"changeset\" parameter is required"
                }, JsonRequestBehavior.AllowGet);
            }

            using (DbConnectionPool.CreateManualConnection())
            {
                return WithError(() =>
                {
                    return Json(_checkinsScanningService.GetIssuesForChangesets(jiraUrl, repoGuid, changeset), JsonRequestBehavior.AllowGet);
                });
            }
        }

        /// <summary>
        /// Lists the repositories configured for a Jira URL; the guids it returns are the repoguid
        /// values GetChangesetIssuesAuthorized expects.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult GetRepositoriesAuthorized()
        {
            var jiraUrl = Request["jiraurl"];
            if (jiraUrl == null)
            {
                return Json(new
                {
                    success = false,
                    error = "\"jiraurl\" parameter is required"
                }, JsonRequestBehavior.AllowGet);
            }
                        
            // No manual database connection is opened around this call, unlike the other
            // authorized endpoints.
            return WithError(() =>
            {
                return Json(_checkinsScanningService.GetRepositories(jiraUrl), JsonRequestBehavior.AllowGet);
            });
        }

        /// <summary>
        /// Lists the collections on a TFS server so the form can offer a choice; the URL may come
        /// from the query string or the form, the rest only from the form.
        /// </summary>
        [CustomAuthorizeForJson]
		public JsonResult FetchProjectCollections()
		{
			string url = Request["tfsurl"];
			bool hosted = object.Equals(Request.Form["tfshosted"], "true");
			string username = Request.Form["username"];
			string password = Request.Unvalidated.Form["password"];
			string domain = Request.Form["tfsdomain"];
			
			if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
			{
				return Json(new
				{
					success = false,
					error = "Please provide TFS Server URL, User Name and Password."
				}, JsonRequestBehavior.AllowGet);
			}

			List<KeyValuePair<String, String>> reposCollectionsList;
			try
			{
				// The empty final argument is the collection key, since collections are listed
				// before one is chosen.
				var tfsCredentials = new TfsCredentials(hosted, url, username, domain ?? "", password ?? "", string.Empty);
				reposCollectionsList = tfsProjectCollectionSourceFactory
					.CreateProjectCollectionSource(tfsCredentials)
					.GetTfsCollections();

				// Sorted by display name, ignoring case, so "alpha" sorts before "Beta".
				reposCollectionsList.Sort((o1, o2) => String.Compare(o1.Value, o2.Value, StringComparison.OrdinalIgnoreCase));
			}
			catch (Exception ex)
			{
                // The real cause goes only to the debug log, and the caller receives a generic
                // credentials message.
                Log.Debug("A new exception was caught when retrieving the project collection list", ex);
				return Json(new
				{
					success = false,
					error = "Collection list cannot be retrieved - please check if TFS Server URL, User Name and Password are correct."
				}, JsonRequestBehavior.AllowGet);
			}

			return Json(new
			{
				success = true,
				list = reposCollectionsList
			}, JsonRequestBehavior.AllowGet);
		}

        /// <summary>
        /// Lists the team projects of one collection; it needs either the collection key or a
        /// collection name that can be resolved to one.
        /// </summary>
        [CustomAuthorizeForJson]
	    public JsonResult FetchProjectNames()
        {
	        var url = Request["tfsurl"];
	        var hosted = object.Equals(Request.Form["tfshosted"], "true");
	        var username = Request.Form["username"];
	        var password = Request.Unvalidated.Form["password"];
	        var domain = Request.Form["tfsdomain"] ?? "";
	        var collectionKey = Request.Form["collectionKey"];
	        var collectionName = Request.Form["collectionName"];

	        if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
	        {
	            return Json(new
	            {
	                success = false,
	                error = "Please provide TFS Server URL, User Name and Password."
	            }, JsonRequestBehavior.AllowGet);
            }

	        if (string.IsNullOrEmpty(collectionName))
	        {
	            return Json(new
                {
                    success = false,
                    error = "Please select Project Collection."
                }, JsonRequestBehavior.AllowGet);
	        }
	        
	        // With only a name given, the key is looked up on the server; this lookup runs outside
	        // the try, so its exceptions leave the action.
	        if (string.IsNullOrEmpty(collectionKey))
	        {
	            var tfsCredentials = new TfsCredentials(hosted, url, username, domain, password, string.Empty);

	            var collectionKeyFromName = tfsProjectCollectionSourceFactory
	                .CreateProjectCollectionSource(tfsCredentials)
	                .GetCollectionKeyByNameIfSuchCollectionExists(collectionName);

	            if (collectionKeyFromName.IsSome)
	            {
	                // ValueUnsafe is reached only after IsSome has been checked.
	                collectionKey = collectionKeyFromName.ValueUnsafe();
	            }
	            else
	            {
	                return Json(new
	                {
	                    success = false,
	                    error = "There is no collection with such name " + collectionName
	                }, JsonRequestBehavior.AllowGet);
                }
	        }

	        try
	        {
	            var tfsCredentials = new TfsCredentials(hosted, url, username, domain, password, collectionKey);
	            var teamProjectsList = tfsProjectsSourceFactory.CreateProjectsSource(tfsCredentials).GetProjects();

	            var projectsList = teamProjectsList
	                .Select((project) => new KeyValuePair<String, String>(project.Id, project.Name))
	                .ToList();

	            // A blank entry is added, and because the empty string sorts before any name, it
	            // ends up first; for projects "Web" and "api" the order becomes blank, "api",
	            // "Web".
	            projectsList.Add(new KeyValuePair<String, String>(string.Empty, string.Empty));
	            projectsList.Sort((o1, o2) => String.Compare(o1.Value, o2.Value, StringComparison.OrdinalIgnoreCase));

	            return Json(new
	            {
	                success = true,
	                list = projectsList
	            }, JsonRequestBehavior.AllowGet);
	        }
	        catch (Exception ex)
	        {
	            Log.Debug("A new exception was caught when retrieving the projects list", ex);
	            return Json(new
	            {
	                success = false,
	                error = ex.Message
	            }, JsonRequestBehavior.AllowGet);
	        }
        }

        /// <summary>
        /// Lists the Git repositories of a collection; all values may come from the query string or
        /// the form, the password again read unvalidated.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult FetchGitRepositories()
        {
            var url = Request["tfsurl"];
            var username = Request["username"];
            var password = Request.Unvalidated["password"];
            var domain = Request.Form["tfsdomain"] ?? "";
            // Convert.ToBoolean gives false for a missing value and accepts "true" in any letter
            // case, but throws FormatException for other text.
            var hosted = Convert.ToBoolean(Request["tfshosted"]);
            var tfsCollectionName = Request["collection"];
            
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(tfsCollectionName))
            {
                return Json(new
                {
                    success = false,
                    error = "Please provide TFS Server URL, User Name, Password and Project Collection."
                }, JsonRequestBehavior.AllowGet);
            }

	        // Temporary repository object that carries only the connection details the Git client
	        // needs.
	        var domainConfigWithLoginAndPassword = new TfsRepository
	        {
		        Url = url,
		        UserName = username,
		        Password = password,
		        Collection = tfsCollectionName,
		        HostedTfs = hosted,
		        Domain = domain
	        };

	        List<Repository> repos;
	        try
	        {
		        repos = tfsGitClient.FetchRepositories(domainConfigWithLoginAndPassword).ToList();
		        // Sorts by project name and repository name joined together, so project "Alpha"
		        // with repo "Core" is keyed "AlphaCore".
		        repos.Sort((x, y) => String.Compare(x.ProjectName + x.Name, y.ProjectName + y.Name, StringComparison.OrdinalIgnoreCase));
	        }
	        catch (HttpCommunicationException ex)
	        {
                Log.Debug("A new exception was caught when retrieving the repository list", ex);
		        return Json(new
		        {
			        success = false,
			        error = "Repository list cannot be retrieved - please check if TFS Server URL, User Name and Password are correct."
		        }, JsonRequestBehavior.AllowGet);
	        }

	        return Json(new
		        {
                    success = true,
                    list = repos
		        },
                JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Lets the Jira side check connectivity; the service reads everything from the request and
        /// uses the crypto service.
        /// </summary>
        [LetMeIn]
        public JsonResult TestConnection()
        {
            return WithError(() =>
            {
                var message = _checkinsScanningService.TestConnectionFromJira(Request, _cryptoService);
                return Json(message, JsonRequestBehavior.AllowGet);
            });
		}

        /// <summary>
        /// Asks the service to rescan a revision named in the request, inside a manual connection.
        /// </summary>
        [LetMeIn]
        public JsonResult Rescan()
	    {
	        Log.Info("Received call to rescan tfs checkins");
	        using (DbConnectionPool.CreateManualConnection())
	        {
	            return WithError(() =>
	            {
	                var result = _checkinsScanningService.RescanRevision(Request, _cryptoService);
	                return Json(result, JsonRequestBehavior.AllowGet);
	            });
	        }
	    }

	    /// <summary>
	    /// Parameterless callback returning the JSON response, run by WithError.
	    /// </summary>
	    private delegate JsonResult Op();
	    /// <summary>
	    /// Runs the callback and turns any exception into a JSON body with HTTP 400, unlike the
	    /// configuration actions, which return 200.
	    /// </summary>
	    private JsonResult WithError(Op op)
	    {
            try
            {
                return op();
            }
            catch (Exception ex)
            {
                Log.Debug("A new exception was caught when transforming the error response", ex);
                Response.StatusCode = 400;
                // Keeps IIS from replacing the JSON error body with its own error page for the 400
                // status.
                Response.TrySkipIisCustomErrors = true;
                return Json(new
                {
                    success = false,
                    error = ex.Message
                }, JsonRequestBehavior.AllowGet);
            }
        }

	    /// <summary>
	    /// Model for the profile list view, filled with every profile the service returns.
	    /// </summary>
	    public class CheckinsScanningProfileListViewModel
	    {
	        public ICollection<JiraCheckinsScanConfig> ScanningProfiles;
	    }

        /// <summary>
        /// Model for the Config view; any member may be null, for example for a new profile or an
        /// unknown id.
        /// </summary>
        public class CheckinsScanningProfileViewModel
        {
            public SyncProfile SyncProfile;
            public JiraCheckinsScanConfig ScanningProfile;
            public IEnumerable<TfsRepository> GitRepositories;
            public IEnumerable<TfsRepository> TfsRepositories;
        }
    }
}
