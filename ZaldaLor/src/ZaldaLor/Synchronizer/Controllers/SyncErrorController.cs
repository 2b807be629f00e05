/*
 * Backs the page that lists synchronization errors for one profile, plus the JSON endpoints that
 * page calls. GetSyncErrors loads the profile by Guid and pages its stored errors. It wraps each
 * error in a private subclass that adds a forced-synchronization flag and links to both sides. The
 * work-item link prefix is worked out once per request from the profile's project collection and
 * project. The remaining actions delete one or all errors, or mark one or all item pairs for
 * forced synchronization, through ISyncProfileService. Every JSON action answers with a success
 * flag, reporting an unknown profile as "No such profile" and any exception as its full ToString
 * text.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Web.Mvc;
using ZaldaLor.Synchronizer.Connectors;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Security;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Controllers
{
    public class SyncErrorController : BaseController
    {
        /// <summary>
        /// Carries an error to the client together with three display-only values; NotMapped marks
        /// it as outside the persisted model.
        /// </summary>
        [NotMapped]
        private class SynchronizationErrorRepresentation : SynchronizationError
        {
            public SynchronizationErrorRepresentation()
            {
            }

            /// <summary>
            /// Copies the source error's fields into a separate object, so setting the display
            /// values later does not touch the profile's own error.
            /// </summary>
            public SynchronizationErrorRepresentation(SynchronizationError source)
            {
                Id = source.Id;
                SetErrorDetails(source.ErrorDetails);
                SetErrorSummary(source.ErrorSummary);
                FieldMappingId = source.FieldMappingId;
                JiraIssueKey = source.JiraIssueKey;
                TfsWorkItemId = source.TfsWorkItemId;
                JiraField = source.JiraField;
                TfsField = source.TfsField;
                JiraType = source.JiraType;
                TfsType = source.TfsType;
                Timestamp = source.Timestamp;
                JiraIssueUpdateDate = source.JiraIssueUpdateDate;
                TfsWorkItemRevision = source.TfsWorkItemRevision;
            }

            /// <summary>
            /// This and the two URL properties are filled per row in GetSyncErrors, not by the
            /// copying constructor.
            /// </summary>
            public bool ForceSynchronization { get; set; }

            public string IssueUrl { get; set; }

            public string WorkItemUrl { get; set; }
        }

        private readonly ISyncProfileService syncProfileService;
        private readonly ITfsConnectorFactory tfsConnectorFactory;
        private readonly TfsProjectCollectionSourceFactory tfsProjectCollectionSourceFactory;
        private readonly IConfigService configService;

        public SyncErrorController(
            ISyncProfileService syncProfileService,
            IApplicationSettingsService applicationSettingsService,
            ITfsConnectorFactory tfsConnectorFactory,
            TfsProjectCollectionSourceFactory tfsProjectCollectionSourceFactory,
            IConfigService configService)
            : base(applicationSettingsService)
        {
            this.syncProfileService = syncProfileService;
            this.tfsConnectorFactory = tfsConnectorFactory ?? throw new ArgumentNullException("tfsConnectorFactory");
            this.tfsProjectCollectionSourceFactory = tfsProjectCollectionSourceFactory ?? throw new ArgumentNullException("tfsProjectCollectionSourceFactory");

            this.configService = configService ?? throw new ArgumentNullException("configService");
        }

        [CustomAuthorize]
        public ActionResult Index(string id)
        {
            CustomAuthorize.SetViewBag(ViewBag, HttpContext);
            
            SyncErrorModel errorModel;
            // Any failure, such as a null or malformed id or an exception from the service, yields
            // a model built from the exception message instead of a profile.
            try
            {
                errorModel = new SyncErrorModel(syncProfileService.Get(new Guid(id)));
            }
            catch (Exception e)
            {
                errorModel = new SyncErrorModel(e.Message);
            }
            
            return View(errorModel);
        }

        /// <summary>
        /// Builds the text that forms the work-item link once an id is appended. It returns an
        /// empty string when no project collection is found or the profile's project id is not
        /// found, so a row's WorkItemUrl then holds only the id, e.g. "42".
        /// </summary>
        private string GetTfsWorkItemUrlPrefix(SyncProfile syncProfile)
        {
            var syncProfileDomain = new SynchronizationProfile(syncProfile);
            var tfsProjectCollectionSource = tfsProjectCollectionSourceFactory.CreateProjectCollectionSource(syncProfileDomain.TfsCredentials);
            var tfsProjectCollection = tfsProjectCollectionSource.GetProjectCollection(syncProfile);

            // This check runs before the cloud/non-cloud split, so an absent collection empties
            // the prefix for both kinds of server.
            if (!tfsProjectCollection.HasValue)
            {
                return string.Empty;
            }

            var tfsConnector = tfsConnectorFactory.CreateTfsConnector(new SynchronizationProfile(syncProfile), configService);
            var projectsListSource = tfsConnector.GetProjectsSource();
            var project = projectsListSource.GetProjectById(syncProfile.TfsProject);

            if (project == null)
            {
                return string.Empty;
            }

            if (syncProfileDomain.TfsIsCloud)
            {
                // Cloud example: project P and work item 42 give TfsUrl followed by
                // /P/_workitems/edit/42.
                return $"{syncProfile.TfsUrl}/{project.Name}/_workitems/edit/";
            }
            else
            {
                // Non-cloud servers also need the collection segment: collection C, project P and
                // id 42 give TfsUrl followed by /C/P/_workitems#_a=edit&id=42, with the id in the
                // fragment.
                return $"{syncProfile.TfsUrl}/{tfsProjectCollection.Value.Value}/{project.Name}/_workitems#_a=edit&id=";
            }
        }

        [CustomAuthorize]
        public JsonResult GetSyncErrors(string id)
        {
            try
            {
                // Request.Params searches the query string, form, cookies and server variables. A
                // missing limit becomes -1 and a missing offset 0; a value that does not parse
                // leaves TryParse's result of 0.
                int.TryParse(Request.Params["limit"] ?? "-1", out var limit);
                int.TryParse(Request.Params["offset"] ?? "0", out var offset);

                // As in the other actions, a malformed id makes new Guid throw, which the catch
                // reports like any other failure.
                var syncProfile = syncProfileService.Get(new Guid(id));

                if (syncProfile == null)
                {
                    return Json(new { success = false, message = "No such profile" }, JsonRequestBehavior.AllowGet);
                }

                // Computed once and shared by all rows, so the collection and project lookups are
                // not repeated per error.
                var tfsUriPrefix = GetTfsWorkItemUrlPrefix(syncProfile);

                // Select is deferred, so the rows, including each IsMarkedForForcedSynchronization
                // call, are produced when the JsonResult is serialized after this method returns.
                // With key ABC-1, IssueUrl is JiraUrl followed by /browse/ABC-1.
                var errorList = syncProfile.GetSynchronizationErrors(limit, offset).Select(error => new SynchronizationErrorRepresentation(error)
                {    
                    ForceSynchronization = syncProfileService.IsMarkedForForcedSynchronization(syncProfile, error.JiraIssueKey, error.TfsWorkItemId),
                    IssueUrl = syncProfile.JiraUrl + "/browse/" + error.JiraIssueKey,
                    WorkItemUrl = tfsUriPrefix + error.TfsWorkItemId
                });

                // total counts every stored error, not just this page, so a client can work out
                // how many pages exist.
                var total = syncProfile.SynchronizationErrors.Count;

                return Json(new { success = true, rows = errorList, total = total }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception exc)
            {
                // ToString includes the exception type and stack trace, not only the message.
                return Json(new { success = false, message = exc.ToString() }, JsonRequestBehavior.AllowGet);
            }
        }

        [CustomAuthorize]
        public JsonResult DeleteSyncError(string id)
        {
            try
            {
                var syncProfile = syncProfileService.Get(new Guid(id));

                if (syncProfile == null)
                {
                    return Json(new { success = false, message = "No such profile" }, JsonRequestBehavior.AllowGet);
                }

                // issueKey and workItemId are passed on exactly as the raw request strings, with
                // no checks here.
                syncProfileService.RemoveSynchronizationError(syncProfile, Request.Params["issueKey"], Request.Params["workItemId"]);

                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception exc)
            {
                return Json(new { success = false, message = exc.ToString() }, JsonRequestBehavior.AllowGet);
            }
        }

        [CustomAuthorize]
        public JsonResult DeleteAllSyncErrors(string id)
        {
            try
            {
                var syncProfile = syncProfileService.Get(new Guid(id));

                if (syncProfile == null)
                {
                    return Json(new { success = false, message = "No such profile" }, JsonRequestBehavior.AllowGet);
                }

                // Clears every error of this profile in a single service call.
                syncProfileService.RemoveSynchronizationErrors(syncProfile);

                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception exc)
            {
                return Json(new { success = false, message = exc.ToString() }, JsonRequestBehavior.AllowGet);
            }
        }

        
        [CustomAuthorize]
        public JsonResult MarkForForcedSynchronization(string id)
        {
            try
            {
                var syncProfile = syncProfileService.Get(new Guid(id));

                if (syncProfile == null)
                {
                    return Json(new { success = false, message = "No such profile" }, JsonRequestBehavior.AllowGet);
                }
                
                // Marks the pair named by issueKey and workItemId; GetSyncErrors reports that mark
                // back through ForceSynchronization for the matching row.
                syncProfileService.MarkForForcedSynchronization(syncProfile, Request.Params["issueKey"], Request.Params["workItemId"]);

                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception exc)
            {
                return Json(new { success = false, message = exc.ToString() }, JsonRequestBehavior.AllowGet);
            }
        }

        [CustomAuthorize]
        public JsonResult MarkAllForForcedSynchronization(string id)
        {
            try
            {
                var syncProfile = syncProfileService.Get(new Guid(id));

                if (syncProfile == null)
                {
                    return Json(new { success = false, message = "No such profile" }, JsonRequestBehavior.AllowGet);
                }
                
                // Applies the mark to the whole profile in one call; the service decides which
                // pairs it covers.
                syncProfileService.MarkAllForForcedSynchronization(syncProfile);

                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception exc)
            {
                return Json(new { success = false, message = exc.ToString() }, JsonRequestBehavior.AllowGet);
            }
        }
    }
}
