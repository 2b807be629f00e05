/*
 * Serves the MVC pages and JSON endpoints that create, configure, clone, enable and delete
 * synchronization profiles pairing a Jira project with a TFS/Azure project, and that start, stop
 * and poll their initial synchronization. Most JSON actions go through MaybeRun, which checks the
 * required form fields and turns any exception into a reply of the form {success, result, error}.
 * OperateOnProfile adds a lookup of the profile by its form "guid" on top of that, and
 * OperateOnMapping adds a lookup of a field mapping by "mappingid". Profile state lives behind
 * ISyncProfileService: actions load a profile, change it, then Save, and helpers such as
 * ListFieldMappings reload it so replies show what was stored. Remote calls go through factories
 * fed with TfsCredentials or a SynchronizationProfile wrapper, and a password field left empty
 * falls back to the stored password.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reactive.PlatformServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using log4net;
using ZaldaLor.Synchronizer.Analytics;
using ZaldaLor.Synchronizer.Connectors;
using ZaldaLor.Synchronizer.Connectors.Generic;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Helpers;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Security;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Services.Analytics;
using ZaldaLor.Synchronizer.Services.Jira.Projects;
using ZaldaLor.Synchronizer.Services.Selectors;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.DiscoverVersion;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraFields;
using ZaldaLor.Synchronizer.Utils.Jira;
using Synchronizer.WebApi.Contracts;
using ActiveDirectoryConfiguration = Synchronizer.WebApi.Contracts.ActiveDirectoryConfiguration;

namespace ZaldaLor.Synchronizer.Controllers
{
    public class TfsController : BaseController
    {
        /// <summary>
        /// One logger is shared by all requests; MaybeRun writes every caught action exception here
        /// at error level.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsController));

        /// <summary>
        /// Exact pattern for parsing the start and end dates of an initial synchronization and for
        /// formatting the progress times that are sent back. The escaped colon is matched literally
        /// whatever the culture, and K accepts a zone designator. ParseTime then calls ToLocalTime,
        /// which treats a value parsed without any zone as UTC.
        /// </summary>
        private const string IsoDateFormat = "yyyy-MM-ddTHH\\:mmK";

        /// <summary>
        /// Dependencies are injected once per controller instance and only read afterwards; no
        /// action reassigns them.
        /// </summary>
        private readonly ISyncProfileService _syncProfileService;
        private readonly ITfsService _tfsService;
        private readonly IJiraService _jiraService;
        private readonly IInitialSynchronizationService _initialSynchronizationService;
        private readonly IInitialSyncLogService _initialSyncLogService;
        private readonly ILicenseService _licenseService;
        private readonly JiraSprintsService _jiraSprintsService;
        private readonly IApplicationSettingsService _applicationSettingsService;
        private readonly IInitialSynchronizationAnalyticsService _analyticsService;
        private readonly IProfileConfigurationAnalyticsService profileConfigurationAnalyticsService;
        private readonly RemoteLinksAnalyticsService remoteLinksAnalyticsService;
        private readonly TfsFieldMetaSourceFactory tfsFieldMetaSourceFactory;
        private readonly TfsProjectsSourceFactory tfsProjectsSourceFactory;
        private readonly ITfsFieldsSourceFactory tfsFieldsSourceFactory;
        private readonly TfsLinkTypesViewSourceFactory tfsLinkTypesViewSourceFactory;
        private readonly ITfsConnectorFactory tfsConnectorFactory;
        private readonly TfsProjectCollectionSourceFactory tfsProjectCollectionSourceFactory;
        private readonly IJiraFieldsSource jiraFieldsSource;
        private readonly ISelectorFactory selectorFactory;
        private readonly IConfigService configService;
        private readonly IProjectsSelectorFactory projectsSelectorFactory;
        private readonly ISystemClock systemClock;
        private readonly IJiraProjectTypeKeyDiscoverer jiraProjectTypeKeyDiscoverer;
        private readonly IVersionDiscover versionDiscover;
        private readonly IAnalytics analytics;
        private readonly IActiveDirectoryProfileConfigurationService activeDirectoryProfileConfigurationService;

        /// <summary>
        /// TempData key set by SetSyncProfileEnabled when a draft profile is enabled, so the next
        /// request can read the GUID of the profile the wizard has just finished.
        /// </summary>
        public const string CreatedProfileGuidKey = "NEW_PROFILE_GUID";

        public TfsController(ITfsService tfsService, IJiraService jiraService, ISyncProfileService syncProfileService,
            IInitialSynchronizationService initialSynchronizationService, IInitialSyncLogService initialSyncLogService,
            ILicenseService licenseService, JiraSprintsService jiraSprintsService,
            IApplicationSettingsService applicationSettingsService, IInitialSynchronizationAnalyticsService analyticsService,
            IProfileConfigurationAnalyticsService profileConfigurationAnalyticsService, RemoteLinksAnalyticsService remoteLinksAnalyticsService,
            TfsFieldMetaSourceFactory tfsFieldMetaSourceFactory,
            TfsProjectsSourceFactory tfsProjectsSourceFactory, ITfsFieldsSourceFactory tfsFieldsSourceFactory,
            TfsLinkTypesViewSourceFactory tfsLinkTypesViewSourceFactory, ITfsConnectorFactory tfsConnectorFactory,
            TfsProjectCollectionSourceFactory tfsProjectCollectionSourceFactory, TfsIdentityCaster tfsIdentityCaster,
            IJiraFieldsSource jiraFieldsSource, ISelectorFactory selectorFactory,
            IConfigService configService, IProjectsSelectorFactory projectsSelectorFactory, ISystemClock systemClock,
            IJiraProjectTypeKeyDiscoverer jiraProjectTypeKeyDiscoverer, IVersionDiscover versionDiscover, IAnalytics analytics,
            IActiveDirectoryProfileConfigurationService activeDirectoryProfileConfigurationService
        ) :
            base(applicationSettingsService)
        {
            // The first nine services are stored without a null check, so a missing one only fails
            // when an action first uses it.
            _tfsService = tfsService;
            _jiraService = jiraService;
            _syncProfileService = syncProfileService;
            _initialSynchronizationService = initialSynchronizationService;
            _initialSyncLogService = initialSyncLogService;
            _licenseService = licenseService;
            _jiraSprintsService = jiraSprintsService;
            _applicationSettingsService = applicationSettingsService;
            _analyticsService = analyticsService;
            // From here on, each dependency is checked so that a missing registration fails while
            // the controller is built, not in the middle of a request.
            this.profileConfigurationAnalyticsService = profileConfigurationAnalyticsService ??
                                                        throw new ArgumentNullException(
                                                            nameof(profileConfigurationAnalyticsService));
            this.remoteLinksAnalyticsService = remoteLinksAnalyticsService ?? throw new ArgumentNullException(nameof(remoteLinksAnalyticsService));
            this.tfsFieldMetaSourceFactory = tfsFieldMetaSourceFactory ?? throw new ArgumentNullException(nameof(tfsFieldMetaSourceFactory));
            this.tfsProjectsSourceFactory = tfsProjectsSourceFactory ?? throw new ArgumentNullException(nameof(tfsProjectsSourceFactory));
            this.tfsFieldsSourceFactory = tfsFieldsSourceFactory ?? throw new ArgumentNullException(nameof(tfsFieldsSourceFactory));
            this.tfsLinkTypesViewSourceFactory = tfsLinkTypesViewSourceFactory ?? throw new ArgumentNullException(nameof(tfsLinkTypesViewSourceFactory));
            this.tfsConnectorFactory = tfsConnectorFactory ?? throw new ArgumentNullException(nameof(tfsConnectorFactory));
            this.tfsProjectCollectionSourceFactory = tfsProjectCollectionSourceFactory ?? throw new ArgumentNullException(nameof(tfsProjectCollectionSourceFactory));
            this.jiraFieldsSource = jiraFieldsSource ?? throw new ArgumentNullException(nameof(jiraFieldsSource));
            this.selectorFactory = selectorFactory ?? throw new ArgumentNullException(nameof(selectorFactory));
            this.configService = configService ?? throw new ArgumentNullException(nameof(configService));
            this.projectsSelectorFactory = projectsSelectorFactory ?? throw new ArgumentNullException(nameof(projectsSelectorFactory));
            this.systemClock = systemClock ?? throw new ArgumentNullException(nameof(systemClock));
            this.jiraProjectTypeKeyDiscoverer = jiraProjectTypeKeyDiscoverer ?? throw new ArgumentNullException(nameof(jiraProjectTypeKeyDiscoverer));
            this.versionDiscover = versionDiscover ?? throw new ArgumentNullException(nameof(versionDiscover));
            this.analytics = analytics ?? throw new ArgumentNullException(nameof(analytics));
            this.activeDirectoryProfileConfigurationService = activeDirectoryProfileConfigurationService ?? throw new ArgumentNullException(nameof(activeDirectoryProfileConfigurationService));
        }

        [CustomAuthorize]
        public ActionResult Index(string id, CancellationToken cancellationToken)
        {
            // The view bag is filled with authorization data before any branch so that every view
            // rendered below gets it.
            CustomAuthorize.SetViewBag(ViewBag, HttpContext);
            ViewBag.JiraService = _jiraService;

            // The id decides the page: null lists all profiles, the literal "new" opens an empty
            // profile editor, and anything else must parse as a GUID of an existing profile.
            if (id == null)
            {
                // ToList runs inside the using block, so each profile's
                // SynchronizationErrors.Count() is evaluated before the manual connection scope is
                // disposed.
                using (DbConnectionPool.CreateManualConnection())
                {
                    ICollection<SyncProfileErrorModel> model = _syncProfileService.GetAll(cancellationToken)
                        .Select(profile => new SyncProfileErrorModel(profile, profile.SynchronizationErrors.Count()))
                        .ToList();
                    return View(model);
                }
            }
            else if (id.Equals("new"))
            {
                profileConfigurationAnalyticsService.ManualProfileCreate();
                return View("SyncProfile");
            }

            try
            {
                // new Guid throws FormatException for text that is not a GUID; the catch below
                // turns that into an error model on the same SyncProfile view.
                SyncProfile profile = _syncProfileService.Get(new Guid(id));
                // Edit analytics are sent only when the request has no query string at all, so a
                // plain opening of a profile is counted and other URLs to the same page are not.
                if (Request.QueryString.Count == 0)
                {
                    profileConfigurationAnalyticsService.ManualProfileEdit();
                }

                // The field metadata source is optional. A missing profile, or a TFS connection or
                // password problem, still renders the page, just without ViewBag.FieldMetaSource.
                Option<ITfsFieldMetaSource> fieldMetaSource = profile == null ? Option<ITfsFieldMetaSource>.None : GetFieldMetaSourceOrNone(profile);
                if (fieldMetaSource.IsSome)
                {
                    ViewBag.FieldMetaSource = fieldMetaSource.ValueUnsafe();
                }

                return View("SyncProfile", profile == null ? new SyncProfileErrorModel("Profile not found") : new SyncProfileErrorModel(profile, profile.SynchronizationErrors.Count()));
            }
            catch (FormatException e)
            {
                return View("SyncProfile", new SyncProfileErrorModel(e.Message));
            }
        }

        /// <summary>
        /// Converts the two expected setup failures into None after logging them. Any other
        /// exception type is not caught and reaches the caller.
        /// </summary>
        private Option<ITfsFieldMetaSource> GetFieldMetaSourceOrNone(SyncProfile profile)
        {
            try
            {
                ITfsFieldMetaSource fieldMetaSource = tfsFieldMetaSourceFactory.GetFieldMetaSource(new SynchronizationProfile(profile), configService);
                return Option<ITfsFieldMetaSource>.Some(fieldMetaSource);
            }
            catch (TfsConnectionException e1)
            {
                Log.Warn("Failed to get field meta data from TFS/Azure: ", e1);
            }
            catch (PasswordDecodeException e)
            {
                Log.Error("Problem while deciphering password, please update passwords manually", e);
            }

            return Option<ITfsFieldMetaSource>.None;
        }

        [CustomAuthorize]
        public ActionResult InitialSync(string id)
        {
            CustomAuthorize.SetViewBag(ViewBag, HttpContext);
            InitialSyncModel model;
            try
            {
                // A missing profile and a malformed id both fall back to an empty
                // InitialSyncModel, so this page never throws for a bad id.
                SyncProfile profile = _syncProfileService.Get(new Guid(id));
                model = profile == null ? new InitialSyncModel() : new InitialSyncModel(profile, _licenseService.GetLicense(profile));
            }
            catch (FormatException)
            {
                model = new InitialSyncModel();
            }
            return View(model);
        }

        [CustomAuthorizeForJson]
        public JsonResult CloneSyncProfile()
        {
            try
            {
                // Both checks throw plain exceptions, so their messages reach the client through
                // the catch below as a 400 reply with an "error" member.
                if (Request.Form["guid"] == null)
                {
                    throw new Exception("Synchronization profile GUID cannot be null");
                }

                if (string.IsNullOrWhiteSpace(Request.Form["name"]))
                {
                    throw new Exception("Synchronization profile name cannot be null nor empty");
                }

                // A guid that is present but malformed makes Guid.Parse throw FormatException,
                // which the same catch reports.
                Guid profileId = Guid.Parse(Request.Form["guid"]);
                string profileName = Request.Form["name"];

                SyncProfile profileToClone = _syncProfileService.Get(profileId);
                if (profileToClone == null)
                {
                    throw new Exception($"Cannot find synchronization profile with GUID: {profileId}");
                }

                SyncProfile createdProfile = _syncProfileService.CreateNewSyncProfileBasedOnExisting(profileToClone, profileName, false);
                // The reply carries both the new GUID and the URL of its editing page, built from
                // the Index action of this controller.
                string redirectUrl = Url.Action("Index", "Tfs", new { id = createdProfile.Guid });
                return Json(new
                {
                    success = true,
                    guid = createdProfile.Guid,
                    url = redirectUrl
                });
            }
            catch (Exception e)
            {
                // TrySkipIisCustomErrors keeps IIS from replacing this 400 reply with its own
                // error page, so the JSON body with the message reaches the browser.
                Response.TrySkipIisCustomErrors = true;
                Response.StatusCode = 400;

                return Json(new { error = e.Message });
            }
        }

        [CustomAuthorizeForJson]
        public JsonResult GetJiraStatuses(string guid)
        {
            // A null guid skips the lookup and ends in the "doesn't exist" reply; only a known
            // profile gets its allowed Jira statuses from the status selector.
            SyncProfile profile = guid != null ? _syncProfileService.Get(new Guid(guid)) : null;
            if (profile != null)
            {
                IList<ValueWithLabel> statuses = selectorFactory.CreateJiraStatusSelector(profile).Select().AllowedValues;
                return Json(statuses, JsonRequestBehavior.AllowGet);
            }

            return Json(new { error = "Profile with GUID " + guid + " doesn't exist." });
        }

        [CustomAuthorizeForJson]
        public JsonResult StartInitialSynchronization()
        {
            // All inputs are read from the posted form up front; the boolean flags count as true
            // only for the exact lowercase "true".
            string guid = Request.Form["guid"];
            
            string startAsString = Request.Form["startDate"];
            string endAsString = Request.Form["endDate"];
            // Statuses come as one comma-separated string, for example "Open,Done" gives ["Open",
            // "Done"]; an empty string gives one empty entry.
            List<string> includeStatuses = Request.Form["statuses"].Split(',').ToList();
            bool jiraToTfs = Request.Form["jiraToTfs"] == "true";
            bool tfsToJira = Request.Form["tfsToJira"] == "true";
            string modeStr = Request.Form["mode"];
            DateTime startDateTime, endDateTime;
            try
            {
                // Dates are checked before the profile is looked up, so a bad date returns an
                // error without changing any profile.
                ParseStartAndEndTimes(startAsString, endAsString, out startDateTime, out endDateTime);
            }
            catch (Exception e)
            {
                return Json(new { error = e.Message });
            }

            InitialSynchronizationMode mode = ParseInitialSynchronizationMode(modeStr);
            SyncProfile profile = guid != null ? _syncProfileService.Get(new Guid(guid)) : null;
            if (profile != null)
            {
                // The profile is set up for the initial sync, the read-only statuses are stored
                // under its GUID, and only then is it saved, logged and reported to analytics.
                profile.InitializeInitialSyncProfile(jiraToTfs, tfsToJira, startDateTime, endDateTime, mode);

                _initialSynchronizationService.SetJiraReadOnlyStatuses(profile.Guid, includeStatuses);
                _syncProfileService.Save(profile);
                Log.Info("Initial Synchronization for profile '" + profile.Name + "' has started.");
                _analyticsService.SendSynchronizationStartedEvent(profile.InitialSyncDirection);
            }
            else
            {
                return Json(new { error = "Profile with GUID " + guid + " doesn't exist." });
            }

            return Json(new { });
        }

        /// <summary>
        /// Matches the form text exactly and case-sensitively; any other string, including an empty
        /// one, gives InitialSynchronizationMode.Default.
        /// </summary>
        private static InitialSynchronizationMode ParseInitialSynchronizationMode(string modeStr)
        {
            if (modeStr.Equals("resync_update"))
            {
                return InitialSynchronizationMode.ResyncUpdate;
            }

            if (modeStr.Equals("resync_create"))
            {
                return InitialSynchronizationMode.ResyncCreate;
            }

            if (modeStr.Equals("resync_delete_and_create"))
            {
                return InitialSynchronizationMode.ResyncDeleteCreate;
            }

            return InitialSynchronizationMode.Default;
        }

        /// <summary>
        /// Each parse failure gets a prefix naming the field, so ParseTime's message "is out of
        /// range." becomes "Start date is out of range." or "End date is out of range.".
        /// </summary>
        private static void ParseStartAndEndTimes(
            string startDate,
            string endDate,
            out DateTime startDateTime,
            out DateTime endDateTime)
        {
            try
            {
                startDateTime = ParseTime(startDate);
            }
            catch (Exception ex)
            {
                throw new Exception("Start date " + ex.Message);
            }

            try
            {
                endDateTime = ParseTime(endDate);
            }
            catch (Exception ex)
            {
                throw new Exception("End date " + ex.Message);
            }

            // CompareTo <= 0 rejects equal times too, so the end must be strictly later than the
            // start.
            if (endDateTime.CompareTo(startDateTime) <= 0)
            {
                throw new Exception("Start date must preceed end date");
            }

            // Both values are local after ParseTime, so they are compared against local
            // DateTime.Now; an end even one minute ahead of the current local time is rejected.
            if (endDateTime.CompareTo(DateTime.Now) > 0)
            {
                throw new Exception("End date must not be set to future value");
            }
        }

        private static DateTime ParseTime(string date)
        {
            DateTime dateTime;
            try
            {
                // ParseExact with the invariant culture accepts only IsoDateFormat. Every parse
                // error, whether a null, an empty or a malformed string, becomes the single "has
                // incorrect format" message.
                dateTime = DateTime.ParseExact(date, IsoDateFormat, CultureInfo.InvariantCulture).ToLocalTime();
            }
            catch (Exception)
            {
                throw new Exception("has incorrect format, it should be: " + IsoDateFormat);
            }

            // Years outside 1753 to 9999 inclusive are rejected after the conversion to local
            // time.
            if (dateTime.Year < 1753 || dateTime.Year > 9999)
            {
                throw new Exception("is out of range.");
            }

            return dateTime;
        }

        [CustomAuthorizeForJson]
        public JsonResult StopInitialSynchronization()
        {
            string guid = Request.Form["guid"];
            // Stopping needs an existing profile. The service gets the GUID as text together with
            // the profile name.
            SyncProfile profile = guid != null ? _syncProfileService.Get(new Guid(guid)) : null;
            if (profile != null)
            {
                _initialSynchronizationService.StopInitialSync(profile.Guid.ToString(), profile.Name);
            }
            else
            {
                return Json(new { error = "Profile with GUID " + guid + " doesn't exist." });
            }

            return Json(new { });
        }

        [CustomAuthorizeForJson]
        public JsonResult CheckInitialSynchronization(string guid)
        {
            // The flags for both directions are true only while a sync is in progress and its
            // recorded direction matches; start and finish times are formatted with IsoDateFormat.
            SyncProfile profile = guid != null ? _syncProfileService.Get(new Guid(guid)) : null;
            return Json(new
            {
                inProgress = profile.IsInitialSyncInProgress,
                jiraToTfs = profile.IsInitialSyncInProgress && profile.InitialSyncDirection == SynchronizationDirection.JiraToTfs,
                tfsToJira = profile.IsInitialSyncInProgress && profile.InitialSyncDirection == SynchronizationDirection.TfsToJira,
                errorsLimitExceeded = profile.InitialSyncErrorsLimitReached,
                status = profile.InitialSyncStatus,
                issuesTotal = profile.InitialSyncIssuesTotal,
                issuesProcessed = profile.InitialSyncIssuesProcessed,
                issuesSynchronized = profile.InitialSyncIssuesSynchronized,
                issuesErrors = profile.InitialSyncIssuesErrors,
                issuesToTfsStart = profile.InitialSyncJiraToTfsStartTime.GetDateAsString(IsoDateFormat),
                issuesToTfsEnd = profile.InitialSyncJiraToTfsFinishTime.GetDateAsString(IsoDateFormat),
                workItemsTotal = profile.InitialSyncWorkItemsTotal,
                workItemsProcessed = profile.InitialSyncWorkItemsProcessed,
                workItemsSynchronized = profile.InitialSyncWorkItemsSynchronized,
                workItemsErrors = profile.InitialSyncWorkItemsErrors,
                workItemsToJiraStart = profile.InitialSyncTfsToJiraStartTime.GetDateAsString(IsoDateFormat),
                workItemsToJiraEnd = profile.InitialSyncTfsToJiraFinishTime.GetDateAsString(IsoDateFormat),
                logs = _initialSyncLogService.GetLogsAndClearLogList(profile)
            },
                JsonRequestBehavior.AllowGet
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult TestJira()
        {
            // Credentials come from the posted form; the password falls back to the stored profile
            // password when the field is empty.
            string user = Request.Form["user"];
            string pwd = GetJiraPasswordFromRequestOrStored();
            bool isJiraCloud;
            // TryParse leaves isJiraCloud false when the field is missing or not a boolean.
            bool.TryParse(Request.Form["isJiraCloud"], out isJiraCloud);
            string url = Request.Form["url"].TrimEndingSlash();

            return MaybeRun(new[] { "url" }, () =>
            {
                // A failed connection test throws, and MaybeRun reports the exception message;
                // success returns a null result, so the client only checks "success".
                _jiraService.TestConnection(url, user, pwd ?? "", isJiraCloud);
                return null;
            });
        }

        [CustomAuthorizeForJson]
        public JsonResult TestTfs()
        {
            // The TFS test needs both url and user. The domain is passed on as posted and may be
            // null.
            bool hostedTfs = Request.Form["hostedtfs"] == "true";
            string user = Request.Form["user"];
            string domain = Request.Form["domain"];
            string password = GetTfsPasswordFromRequestOrStored();
            string url = Request.Form["url"];

            return MaybeRun(new[] { "url", "user" }, () =>
            {
                _tfsService.TestTfsConnection(hostedTfs, url, user, domain, password);
                return null;
            });
        }

        [CustomAuthorizeForJson]
        public JsonResult GetJiraProjects()
        {
            string user = Request.Form["user"];
            string pwd = GetJiraPasswordFromRequestOrStored();
            bool isJiraCloud;
            bool.TryParse(Request.Form["isJiraCloud"], out isJiraCloud);
            string url = Request.Form["url"].TrimEndingSlash();

            // The selector is built from the posted connection data and the current UTC ticks from
            // the injected clock; project names are HTML-encoded before they are sent.
            return MaybeRun(new[] { "url" }, delegate
            {
                var jiraInstanceProjects = projectsSelectorFactory
                    .CreateJiraProjectsSelector(url, user, pwd, isJiraCloud, systemClock.UtcNow.Ticks)
                    .Select();

                return new { projects = HtmlEncodeInValues(jiraInstanceProjects) };
            });
        }

        [CustomAuthorizeForJson]
        public JsonResult GetJiraCustomFields()
        {
            string user = Request.Form["user"];
            string pwd = GetJiraPasswordFromRequestOrStored();
            string proj = Request.Form["project"];
            string url = Request.Form["url"].TrimEndingSlash();
            // bool.Parse requires onDemand to be "true" or "false", ignoring case and surrounding
            // whitespace.
            bool onDemand = bool.Parse(Request.Form["onDemand"]);

            return MaybeRun(new[] { "url", "project" }, delegate
            {
                // Custom fields available for mapping are listed for the given project key.
                // Values, which are display names, are HTML-encoded and keys stay raw.
                IList<KeyValuePair<string, string>> customFields = jiraFieldsSource.GetCustomFieldsAvailableToMap(url, proj, user, pwd, onDemand);
                return new { fields = HtmlEncodeInValues(customFields) };
            });
        }

        [CustomAuthorizeForJson]
        public JsonResult AddNewDraftSyncProfile()
        {
            // The new draft gets a fresh GUID, wizard step 0 unless the form sends one, a sync
            // interval of 60 and the posted name; it skips Verify and any connection test.
            Guid profileGuid = Guid.NewGuid();
            try
            {
                SyncProfile profile = new SyncProfile(profileGuid)
                {
                    State = SyncProfileState.Draft,
                    ProfileWizardStep = Request.Form["profilewizardstep"] != null ? int.Parse(Request.Form["profilewizardstep"]) : 0,
                    SyncInterval = 60,
                    Name = Request.Form["name"]
                };

                _syncProfileService.Add(profile);

                // The wizard-start event is sent only after Add returned; if Add throws, the catch
                // replies success=false with the message and no event is sent.
                profileConfigurationAnalyticsService.WizardStarted();
                return Json(new { success = true, guid = profileGuid }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(new { success = false, msg = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        [CustomAuthorizeForJson]
        public JsonResult GetAllProfiles(CancellationToken cancellationToken)
        {
            ICollection<SyncProfile> profiles = _syncProfileService.GetAll(cancellationToken);
            // Only GUID and Name are projected, so credentials and mappings stay on the server.
            return Json(profiles.Select(profile => new { guid = profile.Guid, profile.Name }), JsonRequestBehavior.AllowGet);
        }

        [CustomAuthorizeForJson]
        public JsonResult AddNewSyncProfile(CancellationToken cancellationToken)
        {
            Guid profileGuid = Guid.NewGuid();
            try
            {
                SyncProfile profile = new SyncProfile(profileGuid);
                // The form is applied first; SyncDirection and AttachmentMappingMode are then set
                // below, so their form values are overwritten for a new profile.
                SetProfileFields(profile, Request);

                string state = Request.Form["enabled"];
                profile.State = state != null && state.Equals("true") ? SyncProfileState.Enabled : SyncProfileState.Disabled;

                // Verify and the TFS connection test run before Add, so a profile that fails
                // either check is never added; any exception becomes success=false with its
                // message.
                profile.Verify();

                profile.SyncDirection = SyncProfile.SYNC_DIRECTION_BOTH;
                profile.AttachmentMappingMode = 3;
                _tfsService.TestTfsConnection(profile.HostedTfs, profile.TfsUrl, profile.TfsUser, profile.TfsDomain, profile.TfsPassword);
                // The steps after Add work on a profile that is already stored: Save, Jira project
                // type, default field mappings, then the version update through TryUpdateVersions.
                _syncProfileService.Add(profile);
                _syncProfileService.Save(profile);
                _syncProfileService.UpdateJiraProjectType(profile);
                _syncProfileService.AddDefaultMappings(profile, cancellationToken);
                versionDiscover.TryUpdateVersions(profile);

                return Json(new { success = true, guid = profileGuid }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(new { success = false, msg = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        private void SetProfileFields(SyncProfile profile, HttpRequestBase request)
        {
            // Name is always overwritten, even with null when the field is missing; the other
            // plain text fields below behave the same way.
            profile.Name = request.Form["name"];

            int interval;
            // request["interval"] searches query string, form, cookies and server variables. The
            // interval changes only if the value parses as an int, so "abc" keeps the current
            // value.
            if (int.TryParse(request["interval"], out interval))
            {
                profile.SyncInterval = interval;
            }

            // Passwords are read unvalidated so that characters ASP.NET request validation would
            // reject are accepted, and they are applied only when non-empty, keeping the stored
            // password when the field is blank.
            string jiraPassword = request.Unvalidated.Form["jirapassword"];
            if (!string.IsNullOrEmpty(jiraPassword))
            {
                profile.JiraPassword = jiraPassword;
            }

            profile.JiraProject = request.Form["jiraproject"];
            profile.JiraTfsCustomFieldId = request.Form["jiratfscfid"];
            profile.JiraUrl = request.Form["jiraurl"].TrimEndingSlash();
            // Boolean fields are true only for the exact lowercase "true"; a missing field or any
            // other text gives false.
            profile.OnDemandJira = request.Form["jiraondemand"] != null && request.Form["jiraondemand"].Equals("true");
            profile.JiraUser = request.Form["jirauser"];
            profile.TfsUrl = request.Form["tfsurl"];
            profile.TfsUser = request.Form["tfsuser"];
            profile.TfsDomain = request.Form["tfsdomain"];

            string tfsPassword = request.Unvalidated.Form["tfspassword"];
            if (!string.IsNullOrEmpty(tfsPassword))
            {
                profile.TfsPassword = tfsPassword;
            }

            profile.TfsCollection = request.Form["tfscollectionid"];
            profile.TfsJiraCustomFieldName = request.Form["tfsjiracfname"];
            profile.HostedTfs = request.Form["hostedtfs"] != null && request.Form["hostedtfs"].Equals("true");
            profile.UseTfsHistory = request.Form["usehistory"] != null && request.Form["usehistory"].Equals("true");
            profile.TfsJiraReporter = request.Form["tfsjirareporter"];
            profile.TfsProject = request.Form["tfsproject"];
            // Integer fields keep their current value when missing. A field that is present but
            // not numeric makes int.Parse throw FormatException, which the calling action reports.
            profile.SyncDirection = request.Form["syncdirection"] != null ? int.Parse(request.Form["syncdirection"]) : profile.SyncDirection;
            profile.CommentSyncDirection = request.Form["commentsyncdirection"] != null ? int.Parse(request.Form["commentsyncdirection"]) : profile.CommentSyncDirection;
            profile.SubtaskSyncDirection = request.Form["subtasksyncdirection"] != null ? int.Parse(request.Form["subtasksyncdirection"]) : profile.SubtaskSyncDirection;
            profile.AttachmentMappingMode = request.Form["attachmentmappingmode"] != null ? int.Parse(request.Form["attachmentmappingmode"]) : profile.AttachmentMappingMode;
            profile.RemoteLinksMappingMode = request.Form["remotelinksmappingmode"] != null ? int.Parse(request.Form["remotelinksmappingmode"]) : profile.RemoteLinksMappingMode;
            profile.ProfileWizardStep = request.Form["profilewizardstep"] != null ? int.Parse(request.Form["profilewizardstep"]) : profile.ProfileWizardStep;
        }

        private void WizardStepChanged(int stepIndex)
        {
            // Nothing happens unless the session already holds a DateTime under "laststepchange".
            // When it does, the time since then is reported and the key is reset to now.
            if (HttpContext.Session["laststepchange"] is DateTime)
            {
                DateTime lastChange = (DateTime)HttpContext.Session["laststepchange"];
                TimeSpan timeSpan = DateTime.UtcNow - lastChange;
                HttpContext.Session["laststepchange"] = DateTime.UtcNow;
                // stepIndex is 1-based against WizardStep.Steps: stepIndex 3 reads the element at
                // position 2, and 0 or an index past the end gives null, reported as "unknown".
                string stepName = WizardStep.Steps.Select(step => step.Id).ElementAtOrDefault(stepIndex - 1);
                this.profileConfigurationAnalyticsService.StepFinished(stepName ?? "unknown", timeSpan);
            }
        }

        [CustomAuthorizeForJson]
        public JsonResult UpdateDraftSyncProfile()
        {
            return OperateOnProfile(null, delegate (SyncProfile profile)
            {
                // A draft save forces Draft state and skips Verify and the TFS connection test, so
                // half-filled wizard data can be stored.
                profile.State = SyncProfileState.Draft;
                SetProfileFields(profile, Request);
                _syncProfileService.Save(profile);

                // The Jira project type is looked up only once a project is set and its type is
                // still unknown, so later draft saves make no repeated lookup.
                if (profile.JiraProject.IsNotEmpty() && profile.JiraProjectType == JiraProjectTypeKeys.unknown)
                {
                    _syncProfileService.UpdateJiraProjectType(profile);
                }

                versionDiscover.TryUpdateVersions(profile);
                // Step timing is recorded after the save and only when the form names a wizard
                // step.
                if (Request.Form["profilewizardstep"] != null)
                {
                    WizardStepChanged(int.Parse(Request.Form["profilewizardstep"]));
                }

                return null;
            }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult SetDefaultMappings(CancellationToken cancellationToken)
        {
            return OperateOnProfile(null, delegate (SyncProfile profile)
            {
                // Removing every mapping before adding the defaults replaces the whole set instead
                // of merging defaults into customized mappings.
                _syncProfileService.RemoveAllMappings(profile);
                _syncProfileService.AddDefaultMappings(profile, cancellationToken);

                return null;
            }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult UpdateSyncProfile()
        {
            return OperateOnProfile(null, delegate (SyncProfile profile)
            {
                // Verify and the TFS connection test must both pass before Save; an exception from
                // either ends the action in MaybeRun with success=false.
                SetProfileFields(profile, Request);
                profile.Verify();
                _tfsService.TestTfsConnection(profile.HostedTfs, profile.TfsUrl, profile.TfsUser, profile.TfsDomain, profile.TfsPassword);

                _syncProfileService.Save(profile);
                _syncProfileService.UpdateJiraProjectType(profile);
                versionDiscover.TryUpdateVersions(profile);

                return null;
            }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult GetActiveDirectoryConfiguration()
        {
            // The directory password is always sent back as an empty string, so the page never
            // receives the stored value.
            return OperateOnProfile(
                null,
                profile => new
                {
                    enabled = profile.UseCustomAdUserProperty,
                    type = profile.CustomAdIdentityType,
                    host = profile.CustomAdHost,
                    login = profile.CustomAdLogin,
                    password = string.Empty
                });
        }

        [CustomAuthorizeForJson]
        public JsonResult SetActiveDirectoryConfiguration()
        {
            return OperateOnProfile(
                null,
                profile =>
                {
                    // UseCustomUserNameAttribute is true only for the exact form value "true"; the
                    // service applies the whole configuration to the profile and the profile is
                    // then saved.
                    var configuration = new ActiveDirectoryConfiguration
                    {
                        ActiveDirectoryServer = Request.Form["host"],
                        AttributeName = Request.Form["type"],
                        Username = Request.Form["user"],
                        Password = ActiveDirectoryPasswordFromForm(profile),
                        UseCustomUserNameAttribute = (string.Equals("true", Request.Form["enabled"]))
                    };

                    activeDirectoryProfileConfigurationService.SetUpInProfile(profile, configuration);
                    _syncProfileService.Save(profile);

                    return null;
                }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult TestActiveDirectoryConfiguration()
        {
            return OperateOnProfile(
                null,
                profile =>
                {
                    // The test builds the same configuration without the enabled flag and checks
                    // the credentials only; the profile is not saved here.
                    var configuration = new ActiveDirectoryConfiguration
                    {
                        ActiveDirectoryServer = Request.Form["host"],
                        Username = Request.Form["user"],
                        Password = ActiveDirectoryPasswordFromForm(profile),
                        AttributeName = Request.Form["type"]
                    };

                    activeDirectoryProfileConfigurationService.TestActiveDirectoryCredentials(profile, configuration);
                    return null;
                }
            );
        }

        /// <summary>
        /// The stored directory password is never sent to the page, so an empty field keeps it.
        /// </summary>
        private string ActiveDirectoryPasswordFromForm(SyncProfile profile)
        {
            var password = Request.Unvalidated.Form["password"];
            return string.IsNullOrEmpty(password) ? profile.CustomAdPassword : password;
        }

        [CustomAuthorizeForJson]
        public JsonResult SetSyncProfileEnabled()
        {
            return OperateOnProfile(null, delegate (SyncProfile profile)
            {
                // Draft state is read before SetEnabled is called; only a profile leaving the
                // wizard stores its GUID in TempData and sends the wizard-finished event.
                if (profile.State == SyncProfileState.Draft)
                {
                    TempData[CreatedProfileGuidKey] = profile.Guid;
                    this.profileConfigurationAnalyticsService.WizardFinished();
                }

                string enabled = Request.Form["enabled"];
                // Enabling needs the exact "true"; any other or missing value disables the
                // profile.
                _syncProfileService.SetEnabled(profile, enabled != null && enabled.Equals("true"));
                return null;
            }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult DeleteSyncProfile()
        {
            return OperateOnProfile(null, profile =>
            {
                _syncProfileService.Delete(profile);
                return null;
            });
        }

        [CustomAuthorizeForJson]
        public JsonResult GetTfsProjectCollections()
        {
            bool hostedTfs = Request.Form["hostedtfs"] == "true";
            string user = Request.Form["user"];
            string pwd = GetTfsPasswordFromRequestOrStored();
            string domain = Request.Form["domain"];
            string url = Request.Form["url"];

            return MaybeRun(new[] { "url", "user" }, delegate
            {
                // Collections are listed before any collection is chosen, so the collection part
                // of the credentials is empty; a null domain or password becomes an empty string.
                TfsCredentials credentials = new TfsCredentials(hostedTfs, url, user, domain ?? "", pwd ?? "", string.Empty);
                var projectCollectionSource = tfsProjectCollectionSourceFactory.CreateProjectCollectionSource(credentials);

                var tfsProjectCollections = projectCollectionSource.GetTfsCollections();

                return new { collections = HtmlEncodeInValues(tfsProjectCollections) };
            });
        }

        [CustomAuthorizeForJson]
        public JsonResult GetTfsProjects()
        {
            bool hostedTfs = Request.Form["hostedtfs"] == "true";
            string user = Request.Form["user"];
            string pwd = GetTfsPasswordFromRequestOrStored();
            string domain = Request.Form["domain"];
            string collection = Request.Form["collection"];
            string url = Request.Form["url"];

            // The projects source is built and GetProjects is called before MaybeRun; the HTML
            // encoding of the results runs inside the action.
            TfsCredentials credentials = new TfsCredentials(hostedTfs, url, user, domain ?? string.Empty, pwd ?? string.Empty, collection);
            Connectors.Generic.Sources.IProjectsSource projectSource = tfsProjectsSourceFactory.CreateProjectsSource(credentials);
            IEnumerable<KeyValuePair<string, string>> tfsInstanceProjects = projectSource
                .GetProjects()
                .Select(project => new KeyValuePair<string, string>(project.Id, project.Name));

            return MaybeRun(new[] { "url", "collection", "user" }, () => new
            {
                projects = HtmlEncodeInValues(tfsInstanceProjects)
            });
        }

        [CustomAuthorizeForJson]
        public JsonResult GetTfsCustomFields(CancellationToken cancellationToken)
        {
            bool hostedTfs = Request.Form["hostedtfs"] == "true";
            string user = Request.Form["user"];
            string pwd = GetTfsPasswordFromRequestOrStored();
            string proj = Request.Form["project"];
            string collection = Request.Form["collection"];
            string domain = Request.Form["domain"];
            string url = Request.Form["url"];
            // The fields source is created before validation, but the custom fields are fetched
            // inside the action, so errors from that call are reported by MaybeRun.
            TfsCredentials credentials = new TfsCredentials(hostedTfs, url, user, domain ?? string.Empty, pwd ?? string.Empty, collection);
            ITfsFieldsSource tfsFieldsSource = tfsFieldsSourceFactory.CreateFieldsSource(credentials);

            return MaybeRun(new[] { "url", "collection", "project", "user" }, () =>
            {
                return new
                {
                    fields = HtmlEncodeInValues(tfsFieldsSource.GetCustomFields(proj, cancellationToken))
                };
            });
        }

        [CustomAuthorizeForJson]
        public JsonResult GetAllFields(CancellationToken cancellationToken)
        {
            // Request.Params reads the query string as well as the form. Only the exact "true"
            // hides system fields, and any other value keeps them.
            string withoutSystemFieldsQueryParamValue = Request.Params["without-system-fields"];
            bool withSystemFields = !string.Equals("true", withoutSystemFieldsQueryParamValue);
            return OperateOnProfile(null, delegate (SyncProfile profile)
            {
                var profileType = jiraProjectTypeKeyDiscoverer.DiscoverProjectType(profile);
                // The default subtask mapping is created if absent before the field lists are
                // built, so the reply matches a profile that has it.
                _syncProfileService.AddDefaultSubtasksMappingIfAbsent(profile, cancellationToken);

                List<KeyValuePair<string, string>> tfsFields;
                List<KeyValuePair<string, string>> jiraFields;

                TfsCredentials credentials = new TfsCredentials(profile.HostedTfs, profile.TfsUrl, profile.TfsUser, profile.TfsDomain, profile.TfsPassword, profile.TfsCollection);
                tfsFields = tfsFieldsSourceFactory.CreateFieldsSource(credentials)
                    .GetAllFields(profile.TfsProject, cancellationToken)
                    .Where(tfsfield =>
                        {
                            if (!withSystemFields)
                            {
                                // With system fields hidden, the TFS work item type field named by
                                // the profile and System.State are left out; GetTypeMapping and
                                // GetStateMapping handle them instead.
                                return !tfsfield.Key.Equals(profile.TfsWorkItemTypeField)
                                       && !tfsfield.Key.Equals("System.State");
                            }

                            return true;
                        }
                    )
                    .OrderBy((tfsfield) => tfsfield.Value)
                    .ToList();

                jiraFields = jiraFieldsSource.GetFieldsAvailableToMap(profile, true)
                    .Where(jirafield =>
                    {
                        if (!withSystemFields)
                        {
                            // The matching Jira fields, issue type, subtask issue type and status,
                            // are hidden the same way. Both lists are sorted by display name.
                            return !jirafield.Key.Equals("issuetype")
                                   && !jirafield.Key.Equals("###TFS4JIRA###.JIRA.subtask.issuetype")
                                    && !jirafield.Key.Equals("###TFS4JIRA###.JIRA.Status");
                        }

                        return true;
                    })
                    .OrderBy((jirafield) => jirafield.Value)
                    .ToList();

                return new
                {
                    tfsFields, jiraFields,
                    syncDirection = profile.SyncDirection,
                    attachmentMappingMode = profile.AttachmentMappingMode,
                    commentSynchronizationMode = profile.CommentSyncDirection,
                    commentVisibilityMode = profile.JiraServiceDeskCommentVisibility,
                    subtaskSynchronizationMode = profile.SubtaskSyncDirection,
                    subtaskLinkType = profile.TfsLinkTypeForSubtasks,
                    remoteLinksMappingMode = profile.RemoteLinksMappingMode,
                    projectType = profileType
                };
            }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult GetLinkTypes(CancellationToken cancellationToken)
        {
            return OperateOnProfile(null, delegate (SyncProfile profile)
            {
                // Only link types offered for subtasks are listed, each reduced to its reference
                // name and its forward and backward names.
                IEnumerable<ITfsWorkItemLinkType> workItemLinks = tfsLinkTypesViewSourceFactory
                    .GetLinkTypesViewSource(new SynchronizationProfile(profile))
                    .GetLinkTypesForSubtasks(cancellationToken);

                List<object> mappingsAsJsonable = new List<object>();
                foreach (ITfsWorkItemLinkType workItemLink in workItemLinks)
                {
                    mappingsAsJsonable.Add(new
                    {
                        ReferenceName = workItemLink.ReferenceName,
                        ForwardName = workItemLink.ForwardEndName,
                        BackwardName = workItemLink.ReversedEndName
                    });
                }

                return new
                {
                    LinkTypes = mappingsAsJsonable
                };
            });
        }

        [CustomAuthorizeForJson]
        public JsonResult SetSyncDirection()
        {
            // Each setter below follows one pattern: the named form value is required, parsed,
            // stored on the profile, saved, and echoed back from the profile after the save.
            return OperateOnProfile(new[] { "syncdirection" }, delegate (SyncProfile profile)
            {
                string direction = Request.Form["syncdirection"];
                profile.SyncDirection = int.Parse(direction);
                _syncProfileService.Save(profile);

                return new
                {
                    syncDirection = profile.SyncDirection
                };
            }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult SetCommentSyncDirection()
        {
            return OperateOnProfile(new[] { "commentsyncdirection" }, delegate (SyncProfile profile)
            {
                string direction = Request.Form["commentsyncdirection"];
                profile.CommentSyncDirection = int.Parse(direction);
                _syncProfileService.Save(profile);

                return new
                {
                    commentSyncDirection = profile.CommentSyncDirection
                };
            }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult SetSubtaskSyncDirection()
        {
            return OperateOnProfile(new[] { "subtasksyncdirection" }, delegate (SyncProfile profile)
            {
                string direction = Request.Form["subtasksyncdirection"];
                profile.SubtaskSyncDirection = int.Parse(direction);
                _syncProfileService.Save(profile);

                return new
                {
                    subtaskSyncDirection = profile.SubtaskSyncDirection
                };
            }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult SetSubtaskLinkType()
        {
            return OperateOnProfile(new[] { "subtasklinktype" }, delegate (SyncProfile profile)
            {
                string linkType = Request.Form["subtasklinktype"];
                profile.TfsLinkTypeForSubtasks = linkType;
                _syncProfileService.Save(profile);

                return new
                {
                    subtaskLinkType = profile.TfsLinkTypeForSubtasks
                };
            }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult SetCommentServiceDeskMode()
        {
            return OperateOnProfile(new[] { "commentVisibilityMode" }, delegate (SyncProfile profile)
            {
                string linkType = Request.Form["commentVisibilityMode"];
                // The posted integer is cast straight to JiraServiceDeskCommentVisibility before
                // the save.
                profile.JiraServiceDeskCommentVisibility = (JiraServiceDeskCommentVisibility)int.Parse(linkType);
                _syncProfileService.Save(profile);

                return new
                {
                    commentVisibilityMode = profile.JiraServiceDeskCommentVisibility
                };
            }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult SetAttachmentMappingMode()
        {
            return OperateOnProfile(new[] { "attachmentmappingmode" }, delegate (SyncProfile profile)
            {
                string direction = Request.Form["attachmentmappingmode"];
                profile.AttachmentMappingMode = int.Parse(direction);
                _syncProfileService.Save(profile);

                return new
                {
                    attachmentMappingMode = profile.AttachmentMappingMode
                };
            }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult SetRemoteLinksMappingMode()
        {
            return OperateOnProfile(new[] { "remotelinksmappingmode" }, delegate (SyncProfile profile)
            {
                string remoteLinksMappingMode = Request.Form["remotelinksmappingmode"];
                int newMappingMode = int.Parse(remoteLinksMappingMode);
                profile.RemoteLinksMappingMode = newMappingMode;
                _syncProfileService.Save(profile);

                // The analytics event is sent after Save and gets a new SynchronizationProfile
                // wrapper built from the updated profile.
                remoteLinksAnalyticsService.MappingModeChanged(new SynchronizationProfile(profile));

                return new
                {
                    remoteLinksMappingMode = profile.RemoteLinksMappingMode
                };
            }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult MapFields(CancellationToken cancellationToken)
        {
            return OperateOnProfile(new[] { "jira", "tfs" }, delegate (SyncProfile profile)
            {
                string jira = Request.Form["jira"];
                string tfs = Request.Form["tfs"];
                // The reply carries the full reloaded mapping list plus the id of the new mapping,
                // so the client can select it.
                FieldMapping mapping = _syncProfileService.AddMapping(profile, jira, tfs, cancellationToken);

                return new
                {
                    mappings = ListFieldMappings(profile),
                    id = mapping.Id
                };
            });
        }

        [CustomAuthorizeForJson]
        public JsonResult GetMappedFields()
        {
            // An empty list still makes OperateOnProfile require "guid".
            return OperateOnProfile(new string[] { }, delegate (SyncProfile profile)
            {
                return new
                {
                    mappings = ListFieldMappings(profile)
                };
            });
        }

        [CustomAuthorizeForJson]
        [ValidateInput(false)]
        public JsonResult SetFieldDefault()
        {
            // ValidateInput(false) lets the default value contain markup. Any "what" other than
            // the exact "jira" sets the TFS default.
            return OperateOnMapping(new[] { "what" }, delegate (SyncProfile profile, FieldMapping mapping)
            {
                string what = Request.Form["what"];
                string value = Request.Form["value"];

                if ("jira".Equals(what))
                {
                    _syncProfileService.SetMappingJiraDefault(profile, mapping, value);
                }
                else
                {
                    _syncProfileService.SetMappingTfsDefault(profile, mapping, value);
                }

                return new
                {
                    what,
                    value
                };
            }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult UnmapFields()
        {
            return OperateOnProfile(new[] { "id" }, delegate (SyncProfile profile)
            {
                string id = Request.Form["id"];
                // RemoveMapping returns a profile, and that returned profile is the one whose
                // mappings are listed.
                profile = _syncProfileService.RemoveMapping(profile, int.Parse(id));

                return new
                {
                    mappings = ListFieldMappings(profile)
                };
            }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult SetMappingMode()
        {
            return OperateOnMapping(new[] { "mode" }, delegate (SyncProfile profile, FieldMapping mapping)
            {
                string mode = Request.Form["mode"];
                _syncProfileService.SetMappingMode(profile, mapping, int.Parse(mode));
                return null;
            }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult SetMappingDirection()
        {
            return OperateOnMapping(new[] { "direction" }, delegate (SyncProfile profile, FieldMapping mapping)
            {
                string direction = Request.Form["direction"];
                _syncProfileService.SetMappingDirection(profile, mapping, int.Parse(direction));
                return null;
            }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult SetTfsListSeparator()
        {
            return OperateOnMapping(new[] { "useCustomSeparator" }, delegate (SyncProfile profile, FieldMapping mapping)
           {
               // A missing or non-boolean value throws WebException, which MaybeRun reports like
               // any other error.
               if (!bool.TryParse(Request.Form["useCustomSeparator"], out bool useCustomSeparator))
               {
                   throw new WebException("Invalid data passed as value of useCustomSeparator checkbox");
               }

               _syncProfileService.SetTfsListSeparator(profile, mapping, useCustomSeparator);
               return null;
           }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult UpdateMappingFields(CancellationToken cancellationToken)
        {
            return OperateOnMapping(new[] { "jiraField", "tfsField" }, delegate (SyncProfile profile, FieldMapping mapping)
            {
                string jiraField = Request.Form["jiraField"];
                string tfsField = Request.Form["tfsField"];
                _syncProfileService.UpdateMappingFields(profile, mapping, jiraField, tfsField, cancellationToken);
                return null;
            }
            );
        }

        [CustomAuthorizeForJson]
        [ValidateInput(false)]
        public JsonResult GetMappedValues()
        {
            // Reads only; the value mappings of the field mapping are returned sorted by Jira
            // value.
            return OperateOnMapping(null, delegate (SyncProfile profile, FieldMapping mapping)
            {
                return new
                {
                    mappings = ListMappedValues(mapping)
                };
            }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult GetTypeMapping(CancellationToken cancellationToken)
        {
            return OperateOnProfile(null, delegate (SyncProfile profile)
             {
                 // The issue type mapping is created on first request as issuetype to
                 // System.WorkItemType, so this endpoint always returns details.
                 FieldMapping mapping = profile.FieldMappings.FirstOrDefault(x => x.IsIssueTypeMapping);

                 if (mapping == null)
                 {
                     mapping = _syncProfileService.AddMapping(profile,
                         "issuetype",
                         "System.WorkItemType", cancellationToken);
                 }

                 return GetMappingDetails(profile, mapping, cancellationToken);
             }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult GetStateMapping(CancellationToken cancellationToken)
        {
            return OperateOnProfile(null, delegate (SyncProfile profile)
             {
                 // The state mapping is found by its Jira field name and, when absent, created as
                 // a mapping to System.State.
                 FieldMapping mapping = profile.FieldMappings.FirstOrDefault(x => x.JiraField == "###TFS4JIRA###.JIRA.Status");
                 if (mapping == null)
                 {
                     mapping = _syncProfileService.AddMapping(profile, "###TFS4JIRA###.JIRA.Status", "System.State", cancellationToken);
                 }

                 return GetMappingDetails(profile, mapping, cancellationToken);
             }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult GetSubtaskMapping(CancellationToken cancellationToken)
        {
            return OperateOnProfile(null, delegate (SyncProfile profile)
             {
                 // After the default subtask mapping is ensured, the profile is loaded again and
                 // the mapping is read from that fresh copy.
                 _syncProfileService.AddDefaultSubtasksMappingIfAbsent(profile, cancellationToken);
                 SyncProfile updatedProfile = _syncProfileService.Get(profile.Guid);
                 FieldMapping mapping = updatedProfile.FieldMappings.FirstOrDefault(x => x.JiraField == "###TFS4JIRA###.JIRA.subtask.issuetype");

                 return GetMappingDetails(profile, mapping, cancellationToken);
             }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult GetMapping(CancellationToken cancellationToken)
        {
            // The mapping is found from "mappingid" through the variant that also passes the
            // request's cancellation token to GetMappingDetails.
            return OperateOnMappingWithCancellationToken(null, GetMappingDetails, cancellationToken);
        }

        private object GetMappingDetails(SyncProfile profile, FieldMapping mapping, CancellationToken cancellationToken)
        {
            // Metadata from both sides decides the UI flags. selectOptions comes from
            // IsUserMapping, and hasValuesToMapThemselves needs AllowedValues on both the Jira and
            // the TFS side.
            JiraFieldMeta jiraMetadata = _jiraService.GetFieldMetadata(profile, mapping);
            TfsFieldMeta tfsMetadata = tfsFieldMetaSourceFactory.GetFieldMetaSource(new SynchronizationProfile(profile), configService).GetFieldMetadata(mapping, cancellationToken);

            return new
            {
                valueMappings = ListMappedValues(mapping),
                tfsMetadata = tfsMetadata,
                jiraMetadata = _jiraService.GetFieldMetadata(profile, mapping),
                id = mapping.Id,
                jiraDefaultValue = mapping.JiraDefaultValue,
                tfsDefaultValue = mapping.TfsDefaultValue,
                direction = mapping.MappingDirection,
                mode = mapping.MappingMode,
                selectOptions = mapping.IsUserMapping(jiraMetadata, tfsMetadata),
                hasValuesToMapThemselves = jiraMetadata.AllowedValues != null && tfsMetadata.AllowedValues != null,
                syncable = mapping.IsMappableToTfs(),
                syncableJira = mapping.IsMappableToJira(jiraMetadata),
                isTreePathMapping = mapping.IsTreePathMapping,
                jiraType = mapping.JiraType,
                tfsType = mapping.TfsType,
                tfsListSeparator = mapping.TfsListSeparator,
                useCustomSeparator = (mapping.TfsListSeparator == ";"),
                jiraFieldIsAnArray = jiraMetadata.IsArrayType,
                isEditingTextFieldsAllowed = mapping.IsTextMapping || mapping.IsHtmlMapping
            };
        }

        [CustomAuthorizeForJson]
        [ValidateInput(false)]
        public JsonResult MapValues()
        {
            return OperateOnMapping(new[] { "jira", "tfs" }, delegate (SyncProfile profile, FieldMapping fieldMapping)
            {
                string jira = Request.Form["jira"];
                string tfs = Request.Form["tfs"];
                // Duplicates are allowed only for the exact "true"; the new value mapping's id is
                // returned with the refreshed list.
                bool allowDuplicates = Request.Form["allowDuplicates"] == "true";

                ValueMapping mapping = _syncProfileService.AddValueMappingToMapping(profile, fieldMapping, jira, tfs, allowDuplicates);

                return new
                {
                    mappings = ListMappedValues(fieldMapping),
                    id = mapping.Id
                };
            }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult UnmapValues()
        {
            return OperateOnMapping(new[] { "id" }, delegate (SyncProfile profile, FieldMapping fieldMapping)
            {
                string formVal = Request.Form["id"];
                // The id field is a comma-separated list, for example "3,7" gives [3, 7]. An empty
                // or non-numeric entry makes int.Parse throw, and MaybeRun reports it.
                int[] ids = formVal.Split(',').Select(int.Parse).ToArray();
                return new
                {
                    mappings = ListMappedValues(_syncProfileService.RemoveValueMappingFromMapping(profile, fieldMapping, ids))
                };
            }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult SetDefaultValueMapping()
        {
            return OperateOnMapping(new[] { "id" }, delegate (SyncProfile profile, FieldMapping fieldMapping)
            {
                int id = int.Parse(Request.Form["id"]);
                FieldMapping updatedMapping = _syncProfileService.SetDefaultValueMapping(profile, fieldMapping, id);
                return new
                {
                    mappings = ListMappedValues(updatedMapping)
                };
            }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult GetAvailableFieldValues(CancellationToken cancellationToken)
        {
            return OperateOnMapping(null, delegate (SyncProfile profile, FieldMapping mapping)
            {
                // Metadata is read fresh from both systems for the mapping; nothing is changed.
                TfsFieldMeta tfsMetadata = tfsFieldMetaSourceFactory.GetFieldMetaSource(new SynchronizationProfile(profile), configService).GetFieldMetadata(mapping, cancellationToken);
                return new
                {
                    jiraMetadata = _jiraService.GetFieldMetadata(profile, mapping),
                    tfsMetadata = tfsMetadata
                };
            }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult GetProfileDetails(CancellationToken cancellationToken)
        {
            return OperateOnProfile(null, delegate (SyncProfile syncProfile)
            {
                SynchronizationProfile synchronizationProfile;

                Log.Debug("Creating a SynchronizationProfile instance...");
                try
                {
                    // Building the wrapper can throw FormatException while stored passwords are
                    // decoded; this is reported as a SynchronizerException that asks the user to
                    // re-enter passwords.
                    synchronizationProfile = new SynchronizationProfile(syncProfile);
                    Log.Debug("SynchronizationProfile instance created.");
                }
                catch (FormatException formatException)
                {
                    Log.Error("Problem while deciphering password, please update passwords manually.", formatException);
                    throw new SynchronizerException("Problem while deciphering password, please update passwords manually.");
                }

                ITfsConnector tfsConnector;
                Log.Debug("Creating an ITfsConnector instance...");
                try
                {
                    tfsConnector = tfsConnectorFactory.CreateTfsConnector(synchronizationProfile, configService);
                    Log.Debug("ITfsConnector instance created.");
                }
                catch (Exception exception)
                {
                    // The inner exception's message is preferred because it usually names the real
                    // connection error; the original exception is kept as the inner one.
                    string innerMessage = exception.InnerException == null ? exception.Message : exception.InnerException.Message;
                    throw new TfsConnectionException("Error while connecting to TFS server: " + innerMessage, exception);
                }

                Log.Debug($"Getting a TFS project by id '{syncProfile.TfsProject}'...");
                // All lookups run first and the missing-value checks follow, so a failed remote
                // call ends the action before any "No such" message is built.
                IProject tfsProject = tfsConnector.GetProjectsSource().GetProjectById(syncProfile.TfsProject);
                Log.Debug("TFS project ready.");

                Log.Debug("Getting a TFS collection...");
                KeyValuePair<string, string>? tfsProjectCollection = tfsProjectCollectionSourceFactory.CreateProjectCollectionSource(synchronizationProfile.TfsCredentials).GetProjectCollection(syncProfile);
                Log.Debug("TFS collection ready.");
                Log.Debug("Getting TFS custom fields...");
                KeyValuePair<string, string>? tfsCf = _tfsService.GetCustomField(synchronizationProfile, synchronizationProfile.TfsCustomFieldNameForIssueKey, cancellationToken);
                Log.Debug("TFS custom fields ready.");
                string hosted = syncProfile.HostedTfs ? "true" : "false";
                string useHistory = syncProfile.UseTfsHistory ? "true" : "false";
                KeyValuePair<string, string>? tfsReporterProperty = null;

                Log.Debug("Getting a JIRA project for the current sync profile...");
                KeyValuePair<string, string>? jiraProject = projectsSelectorFactory.CreateJiraProjectSelector(syncProfile).Select();
                Log.Debug("JIRA project ready.");

                Log.Debug("Getting JIRA custom fields...");
                KeyValuePair<string, string>? jiraCf = jiraFieldsSource.GetCustomFieldOfProfile(syncProfile);
                Log.Debug("JIRA custom fields ready.");

                MaybeThrowNull(tfsProjectCollection, "No such TFS project collection: " + syncProfile.TfsCollection);

                if (tfsProject == null)
                {
                    throw new Exception("No such TFS project: " + syncProfile.TfsProject);
                }

                // The TFS custom field is required only when TFS history is not used.
                if (!syncProfile.UseTfsHistory)
                {
                    MaybeThrowNull(tfsCf, "No such TFS custom field: " + syncProfile.TfsJiraCustomFieldName);
                }

                MaybeThrowNull(jiraProject, "No such Jira project: " + syncProfile.JiraProject);
                MaybeThrowNull(jiraCf, "No such Jira custom field: " + syncProfile.JiraTfsCustomFieldId);

                // The reporter field is looked up and required only when the profile names one.
                if (syncProfile.TfsJiraReporter != null)
                {
                    tfsReporterProperty = _tfsService.GetCustomField(synchronizationProfile, syncProfile.TfsJiraReporter, cancellationToken);
                    MaybeThrowNull(tfsReporterProperty, "No such TFS custom field: " + syncProfile.TfsJiraReporter);
                }

                // Booleans are sent as the strings "true" and "false", and the TFS project as an
                // id and name pair.
                return new
                {
                    profile = new { tfsCollection = tfsProjectCollection, tfsProject = new KeyValuePair<string, string>(tfsProject.Id, tfsProject.Name), hosted, useHistory, tfsCustomProperty = tfsCf, tfsReporterProperty = tfsReporterProperty, jiraProject, jiraCustomProperty = jiraCf }
                };
            }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult ClearJiraSprintsCache()
        {
            return OperateOnProfile(null, delegate (SyncProfile profile)
            {
                // Both the sprint cache and the general Jira cache are cleared for this profile.
                _jiraSprintsService.ForceCacheClear(profile);
                _jiraService.ForceCacheClear(profile);

                return Json(new
                {
                    success = true,
                    syncGuid = profile.Guid
                }, JsonRequestBehavior.AllowGet);
            }
            );
        }

        [CustomAuthorizeForJson]
        public JsonResult GetApplicationSettings()
        {
            return Json(new
            {
                isAnalyticsOn = _applicationSettingsService.IsAnalyticsOn
            }, JsonRequestBehavior.AllowGet);
        }

        [CustomAuthorizeForJson]
        public JsonResult SetApplicationSettings()
        {
            return MaybeRun(new[] { "isAnalyticsOn" }, () =>
            {
                bool isAnalyticsOn = bool.Parse(Request.Form["isAnalyticsOn"]);

                // Consent is passed to analytics first, a flush is started on the thread pool
                // without awaiting it, and the setting is then stored and read back for the reply.
                this.analytics.AnalyticsConsentChange(isAnalyticsOn);
                Task.Run(() => this.analytics.Flush(CancellationToken.None, true));
                _applicationSettingsService.IsAnalyticsOn = isAnalyticsOn;

                return new
                {
                    isAnalyticsOn = _applicationSettingsService.IsAnalyticsOn
                };
            });
        }

        private List<object> ListFieldMappings(SyncProfile profile)
        {
            // The profile is reloaded by GUID so the list shows what the service stored after the
            // change the caller just made.
            SyncProfile updatedProfile = _syncProfileService.Get(profile.Guid);
            List<object> mappingsAsJsonable = new List<object>();
            foreach (FieldMapping mapping in updatedProfile.FieldMappings.OrderBy((fm) => fm.JiraField))
            {
                mappingsAsJsonable.Add(new
                {
                    jiraDefault = mapping.JiraDefaultValue ?? "",
                    tfsDefault = mapping.TfsDefaultValue ?? "",
                    jira = mapping.JiraField,
                    jiraType = mapping.JiraType,
                    jiraName = mapping.JiraCustomFieldName,
                    tfs = mapping.TfsField,
                    id = mapping.Id,
                    direction = mapping.MappingDirection,
                    select_options = mapping.MappingMode == FieldMapping.MAPPING_MODE_VALUEMAP && mapping.ValueMappings.Count == 0
                });
            }

            return mappingsAsJsonable;
        }

        private static List<object> ListMappedValues(FieldMapping fieldMapping)
        {
            List<object> mappedValues = new List<object>();
            // Value mappings are sorted by Jira value; isFromDefault exposes IsDefault from each
            // value mapping.
            foreach (ValueMapping valueMapping in fieldMapping.ValueMappings.OrderBy((vm) => vm.JiraValue))
            {
                mappedValues.Add(new
                {
                    jira = valueMapping.JiraValue,
                    tfs = valueMapping.TfsValue,
                    id = valueMapping.Id,
                    isFromDefault = valueMapping.IsDefault
                });
            }

            return mappedValues;
        }

        private delegate object SyncProfileAction(SyncProfile profile);

        private delegate object FieldMappingAction(SyncProfile profile, FieldMapping fieldMapping);

        private delegate object FieldMappingActionWithCancellationToken(SyncProfile profile, FieldMapping fieldMapping, CancellationToken cancellationToken);

        /// <summary>
        /// Throws a plain exception with the given text when the lookup returned no pair; its
        /// message reaches the client through MaybeRun.
        /// </summary>
        private static void MaybeThrowNull(KeyValuePair<string, string>? keyValuePair, string text)
        {
            if (!keyValuePair.HasValue || keyValuePair == null)
            {
                throw new Exception(text);
            }
        }

        /// <summary>
        /// "guid" always comes first among the required fields. A malformed guid throws from new
        /// Guid inside MaybeRun and is reported as an error, and an unknown one as "No such
        /// profile".
        /// </summary>
        private JsonResult OperateOnProfile(IEnumerable<string> requiredParams, SyncProfileAction action)
        {
            string guid = Request.Form["guid"];

            // The checks run in order, guid first and then the caller's names, so the reply names
            // the first missing field.
            IEnumerable<string> parameters = requiredParams == null ? new[] { "guid" } : new[] { "guid" }.Concat(requiredParams);

            return MaybeRun(parameters, delegate
            {
                SyncProfile profile = _syncProfileService.Get(new Guid(guid));
                if (profile == null)
                {
                    throw new ArgumentException("No such profile");
                }

                return action(profile);
            });
        }
        /// <summary>
        /// Same lookup as OperateOnMapping, but the action also receives the cancellation token.
        /// The chain runs MaybeRun, then the profile lookup, then the mapping lookup.
        /// </summary>
        private JsonResult OperateOnMappingWithCancellationToken(IEnumerable<string> requiredParams, FieldMappingActionWithCancellationToken action, CancellationToken cancellationToken)
        {
            var parameters = requiredParams == null
                ? new[] { "mappingid" }
                : new[] { "mappingid" }.Concat(requiredParams);

            return OperateOnProfile(parameters, delegate (SyncProfile profile)
            {
                string mappingId = Request.Form["mappingid"];
                // mappingid must be an integer; the mapping is looked up only among this profile's
                // mappings, so an id from another profile gives "No such mapping".
                int mappingIdValue = int.Parse(mappingId);
                FieldMapping mapping = profile.FieldMappings.Where((m) => m.Id == mappingIdValue).FirstOrDefault();

                if (mapping == null)
                {
                    throw new ArgumentException("No such mapping");
                }

                return action(profile, mapping, cancellationToken);
            });
        }
        private JsonResult OperateOnMapping(IEnumerable<string> requiredParams, FieldMappingAction action)
        {
            // "mappingid" is placed before the caller's names and OperateOnProfile adds "guid" in
            // front, so for SetFieldDefault the checks are guid, mappingid, what.
            IEnumerable<string> parameters = requiredParams == null ? new[] { "mappingid" } : new[] { "mappingid" }.Concat(requiredParams);

            return OperateOnProfile(parameters, delegate (SyncProfile profile)
            {
                string mappingId = Request.Form["mappingid"];
                int mappingIdValue = int.Parse(mappingId);
                FieldMapping mapping = profile.FieldMappings.Where((m) => m.Id == mappingIdValue).FirstOrDefault();

                if (mapping == null)
                {
                    throw new ArgumentException("No such mapping");
                }

                return action(profile, mapping);
            });
        }

        private delegate object GenericAction();

        /// <summary>
        /// Validation runs first and the action runs only if every required field is present. An
        /// exception is logged, and its message becomes the error with success=false and a null
        /// result.
        /// </summary>
        private JsonResult MaybeRun(IEnumerable<string> requiredParams, GenericAction action)
        {
            string error = ValidateForm(requiredParams);
            bool success = (error == null);
            object result = null;

            if (success)
            {
                try
                {
                    result = action();
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    Log.Error(error, ex);
                    success = false;
                }
            }

            // Every reply has the same three members and allows GET, so clients read "success"
            // before "result" or "error".
            return Json(new { success = success, result = result, error = error }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Returns the message for the first required field that is missing or empty in the form,
        /// or null when all are present; query string values are not checked.
        /// </summary>
        private string ValidateForm(IEnumerable<string> requiredParams)
        {
            return requiredParams
                .Where((param) => string.IsNullOrEmpty(Request.Form[param]))
                .Select((param) => "\"" + param + "\" parameter is required")
                .FirstOrDefault();
        }

        /// <summary>
        /// Only values are HTML-encoded, for example "A &amp; B" becomes "A &amp;amp; B"; keys are
        /// left as they are because they are identifiers.
        /// </summary>
        private static IList<KeyValuePair<string, string>> HtmlEncodeInValues(IEnumerable<KeyValuePair<string, string>> list)
        {
            return list
                .Map(pair => new KeyValuePair<string, string>(pair.Key, HttpUtility.HtmlEncode(pair.Value)))
                .ToList();
        }

        /// <summary>
        /// Both password helpers read the same "password" field. When it is empty they load the
        /// profile named by "guid" and return its stored password, so an edit form can test
        /// connections without re-entering it.
        /// </summary>
        private string GetJiraPasswordFromRequestOrStored()
        {
            string pwd = Request.Unvalidated.Form["password"];
            if (string.IsNullOrEmpty(pwd))
            {
                pwd = _syncProfileService.Get(Guid.Parse(Request.Form["guid"])).JiraPassword;
            }

            return pwd;
        }

        /// <summary>
        /// Same fallback as the Jira helper, but it returns the stored TFS password of the profile.
        /// </summary>
        private string GetTfsPasswordFromRequestOrStored()
        {
            string pwd = Request.Unvalidated.Form["password"];
            if (string.IsNullOrEmpty(pwd))
            {
                pwd = _syncProfileService.Get(Guid.Parse(Request.Form["guid"])).TfsPassword;
            }

            return pwd;
        }
    }
}
