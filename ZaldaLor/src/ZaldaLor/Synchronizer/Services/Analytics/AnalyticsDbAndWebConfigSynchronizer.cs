/*
 * Reconciles the analytics flag between web.config and the settings database. It loads web.config,
 * reads an installation date and the stored SYNCHRONIZER.ANALYTICSON row. When no row exists, or
 * the row was last changed before the installation date, the web.config analyticsOn value is
 * written to the database and returned; otherwise the stored value wins. A web.config newer than
 * the database setting therefore overrides it once, and later database edits stick.
 */
using System;
using System.Xml;
using log4net;
using ZaldaLor.Synchronizer.Common.Cache;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Services.Analytics
{
    public class AnalyticsDbAndWebConfigSynchronizer : IAnalyticsDbAndWebConfigSynchronizer
    {
        private const string SYNCHRONIZER_INSTALLATION_DATE_XPATH =
            "/configuration/appSettings/add[@key='synchronizerInstallationDate']";

        private const string SYNCHRONIZER_ANALYTICS_ON_XPATH =
            "/configuration/appSettings/add[@key='analyticsOn']";

        private static readonly ILog Log = LogManager.GetLogger(typeof(AnalyticsDbAndWebConfigSynchronizer));
        private readonly string webConfigLocation;
        private readonly ISyncProfileService syncProfileService;

        public AnalyticsDbAndWebConfigSynchronizer(ISyncProfileService syncProfileService, string webConfigLocation)
        {
            this.syncProfileService = syncProfileService ??
                                      throw new ArgumentNullException(nameof(syncProfileService));
            this.webConfigLocation = webConfigLocation ?? throw new ArgumentNullException(nameof(webConfigLocation));
        }

        public bool UpdateDbWithWebConfigValue()
        {
            var document = GetWebConfigXmlDocument();
            var installationDate = ReadInstallationDate(document);

            using (var applicationSettingsContext = syncProfileService.GetApplicationSettingsContext())
            {
                var configRead = ReadConfigFromDb(applicationSettingsContext);

                // ChangedDate is wrapped according to its DateTime.Kind. A missing installation
                // date becomes the current time, so an existing row counts as older and web.config
                // wins.
                if (configRead == null || new DateTimeOffset(configRead.ChangedDate) < installationDate)
                {
                    return UpdateStateOfAnalyticsInDbBasedOnWebConfig(applicationSettingsContext, document, configRead);
                }

                return bool.Parse(configRead.Value);
            }
        }

        /// <summary>
        /// A missing analyticsOn node or attribute, or text that is not a bool, leaves TryParse's
        /// out value at false, so False is stored and returned. The config argument is null when no
        /// row exists, and a row is added instead.
        /// </summary>
        private bool UpdateStateOfAnalyticsInDbBasedOnWebConfig(
            IApplicationSettingsContext context,
            XmlNode document, ApplicationSetting config)
        {
            bool.TryParse(document.SelectSingleNode(SYNCHRONIZER_ANALYTICS_ON_XPATH)?.Attributes?["value"]?.Value,
                out var isAnalyticsOn);

            if (config != null)
            {
                config.Value = isAnalyticsOn.ToString();
                config.ChangedDate = DateTime.UtcNow;
            }
            else
            {
                var analyticsOnSetting = new ApplicationSetting("SYNCHRONIZER.ANALYTICSON", isAnalyticsOn.ToString());
                context.ApplicationSettings.Add(analyticsOnSetting);
            }

            context.SaveChanges();

            return isAnalyticsOn;
        }

        private ApplicationSetting ReadConfigFromDb(IApplicationSettingsContext applicationSettingsContext)
        {
            return applicationSettingsContext.ApplicationSettings.Find("SYNCHRONIZER.ANALYTICSON");
        }

        /// <summary>
        /// Returns the current UTC time when the node or its value attribute is absent, and also
        /// when parsing throws; the error is logged.
        /// </summary>
        private DateTimeOffset ReadInstallationDate(XmlNode document)
        {
            var installationDateNode = document.SelectSingleNode(SYNCHRONIZER_INSTALLATION_DATE_XPATH);

            if (installationDateNode?.Attributes?["value"] == null)
            {
                return DateTimeOffset.UtcNow;
            }

            var dateString = installationDateNode.Attributes["value"].Value;
            Log.Info("Date value read from web config: " + dateString);

            try
            {
                // The en-GB culture reads numeric dates day before month, so "03/04" parses as the
                // third of April.
                return DateTimeOffset.Parse(dateString, System.Globalization.CultureInfo.CreateSpecificCulture("en-GB"));
            }
            catch (Exception e)
            {
                Log.Error($"Failed to read date value due to {e.Message}");
                return DateTimeOffset.UtcNow;
            }
        }

        private XmlDocument GetWebConfigXmlDocument()
        {
            var webConfigDoc = new XmlDocument();
            // A null XmlResolver stops Load from fetching external DTDs or entities that the file
            // refers to.
            webConfigDoc.XmlResolver = null;
            webConfigDoc.Load(webConfigLocation);

            return webConfigDoc;
        }
    }
}
