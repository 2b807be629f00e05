/*
 * Defines the fixed sequence of wizard screens for creating or editing a synchronization profile,
 * and the action that opens the wizard. Each WizardStep pairs a partial view path with a
 * client-side id and a button layout. Steps holds the main screens in the order listed, while
 * SideSteps holds screens outside that sequence. ProfileWizardController.Index stamps the session
 * with the time of the call. It then renders either a blank SyncProfile for a new profile or a
 * stored one loaded by its Guid, with all password fields blanked.
 */
using System;
using System.Web;
using System.Web.Mvc;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Connectors;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Security;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Controllers
{
    /// <summary>
    /// Describes one wizard screen; the static fields below are the screens defined here, each a
    /// single shared instance.
    /// </summary>
    public class WizardStep
    {
        /// <summary>
        /// Session key under which Index stores the UTC time of its latest call.
        /// </summary>
        public const string LastStepChangeKey = "laststepchange";

        /// <summary>
        /// FirstScreen and EndScreen show no buttons, GeneralSettings offers only Next, the two
        /// credential screens add a Test button, and every other main screen uses Next and Back.
        /// </summary>
        public static readonly WizardStep FirstScreen = new WizardStep("MainSteps/_FirstScreen", "first-screen", ProfileScreenButtons.None);

        public static readonly WizardStep GeneralSettings = new WizardStep("MainSteps/_GeneralSettings", "general-settings", ProfileScreenButtons.OnlyNext);
        public static readonly WizardStep JiraConnectionUrl = new WizardStep("MainSteps/_JiraConnectionUrl", "jira-connection-url", ProfileScreenButtons.NextBack);
        public static readonly WizardStep JiraConnectionCredentials = new WizardStep("MainSteps/_JiraConnectionCredentials", "jira-connection-credentials", ProfileScreenButtons.NextBackTest);
        public static readonly WizardStep TfsConnectionUrl = new WizardStep("MainSteps/_TfsConnectionUrl", "tfs-connection-url", ProfileScreenButtons.NextBack);
        public static readonly WizardStep TfsConnectionCredentials = new WizardStep("MainSteps/_TfsConnectionCredentials", "tfs-connection-credentials", ProfileScreenButtons.NextBackTest);
        public static readonly WizardStep SynchronizationSettings = new WizardStep("MainSteps/_SynchronizationSettings", "synchronization-settings", ProfileScreenButtons.NextBack);
        public static readonly WizardStep CustomFields = new WizardStep("MainSteps/_CustomFields", "custom-fields", ProfileScreenButtons.NextBack);
        public static readonly WizardStep TypeMapping = new WizardStep("MainSteps/_TypeMapping", "type-mapping", ProfileScreenButtons.NextBack);
        public static readonly WizardStep StateMapping = new WizardStep("MainSteps/_StateMapping", "state-mapping", ProfileScreenButtons.NextBack);
        public static readonly WizardStep HierarchyMapping = new WizardStep("MainSteps/_HierarchyMapping", "hierarchy", ProfileScreenButtons.NextBack);
        public static readonly WizardStep LinkMapping = new WizardStep("MainSteps/_LinkMapping", "link-mapping", ProfileScreenButtons.NextBack);
        public static readonly WizardStep FieldMapping = new WizardStep("MainSteps/_FieldMapping", "field-mapping", ProfileScreenButtons.NextBack);
        public static readonly WizardStep UserMapping = new WizardStep("MainSteps/_UserMapping", "user-mapping", ProfileScreenButtons.NextBack);
        public static readonly WizardStep EndScreen = new WizardStep("MainSteps/_EndScreen", "end-screen", ProfileScreenButtons.None);

        /// <summary>
        /// ValuesMapping lives under SideSteps rather than MainSteps, offers only Save, and is not
        /// part of the Steps sequence.
        /// </summary>
        public static readonly WizardStep ValuesMapping = new WizardStep("SideSteps/_ValuesMapping", "values-mapping", ProfileScreenButtons.OnlySave);

        /// <summary>
        /// Array order is the order of the main screens: fifteen entries from FirstScreen to
        /// EndScreen, with each main-step field listed once.
        /// </summary>
        public static WizardStep[] Steps = new[]
        {
            FirstScreen,
            GeneralSettings,
            JiraConnectionUrl,
            JiraConnectionCredentials,
            TfsConnectionUrl,
            TfsConnectionCredentials,
            SynchronizationSettings,
            CustomFields,
            TypeMapping,
            StateMapping,
            HierarchyMapping,
            LinkMapping,
            FieldMapping,
            UserMapping,
            EndScreen
        };

        public static WizardStep[] SideSteps = new[]
        {
            ValuesMapping
        };

        public string PartialName { get; private set; }

        public string Id { get; private set; }

        public string Buttons { get; private set; }

        public WizardStep(string partialName, string id, ProfileScreenButtons buttons)
        {
            PartialName = partialName;
            Id = id;
            // Stored as the enum member's name, e.g. ProfileScreenButtons.NextBackTest becomes the
            // string "NextBackTest", so consumers get text rather than the enum value.
            Buttons = buttons.ToString();
        }

        /// <summary>
        /// A step written into a string yields its client-side id, e.g. TypeMapping becomes
        /// "type-mapping".
        /// </summary>
        public override string ToString()
        {
            return Id;
        }
    }

    public class ProfileWizardController : BaseController
    {
        private readonly ISyncProfileService syncProfileService;
        
        public ProfileWizardController(ISyncProfileService syncProfileService, IApplicationSettingsService applicationSettingsService)
            : base(applicationSettingsService)
        {
            this.syncProfileService = syncProfileService ?? throw new ArgumentNullException("syncProfileService");
        }

        [CustomAuthorize]
        public ActionResult Index(string id)
        {
            CustomAuthorize.SetViewBag(ViewBag, HttpContext);
            // Stamped on every call, including the blank-profile path and calls that end in the
            // error view.
            HttpContext.Session[WizardStep.LastStepChangeKey] = DateTime.UtcNow;

            // A null id means a new profile: the view gets a fresh SyncProfile and the service is
            // not consulted.
            if (id == null)
            {
                return View(new SyncProfile());
            }

            try
            {
                // new Guid throws FormatException for a malformed id, an empty string included,
                // and the catch below turns that into the error view; other exceptions are not
                // caught here.
                var syncProfile = syncProfileService.Get(new Guid(id));

                if (syncProfile == null)
                {
                    return View("Error", new SyncProfileErrorModel("Profile not found"));
                }

                // Both the plain and the ciphered passwords of both connections are emptied on the
                // loaded object before rendering, so none of them reaches the view.
                syncProfile.JiraPassword = string.Empty;
                syncProfile.CipheredJiraPassword = string.Empty;
                syncProfile.TfsPassword = string.Empty;
                syncProfile.CipheredTfsPassword = string.Empty;

                return View(syncProfile);
            }
            catch (FormatException e)
            {
                return View("Error", new SyncProfileErrorModel(e.Message));
            }
        }
    }
}
