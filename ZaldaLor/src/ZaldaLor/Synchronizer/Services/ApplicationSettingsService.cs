/*
 * Supplies application-wide settings. It reads the analytics flag through the analytics
 * configuration service, reads the synchronizer GUID from an XML config file at a given path, and
 * creates two keys on first use and stores them in the application-settings store. Generic
 * settings are read and written through the repository. The keys, however, use a context taken
 * from the sync profile service, and each key is created at most once per instance because of the
 * Lazy fields.
 */
using ZaldaLor.Synchronizer.Services.Analytics;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;

namespace ZaldaLor.Synchronizer.Services
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;
    using Domain;
    using Domain.Entity;

    public class ApplicationSettingsService : IApplicationSettingsService, IApiSecretKeySource, IAnalyticsOnSource
    {
        /// <summary>
        /// Selects the appSettings add element whose key attribute is synchronizerId.
        /// GetSyncIdOrDefault then parses that element's value attribute as a GUID.
        /// </summary>
        private const string SYNCHRONIZER_ID_XPATH = "/configuration/appSettings/add[@key='synchronizerId']";

        private const string SYNCHRONIZER_CRYPTO_KEY_SETTINGS_KEY = "SYNCHRONIZER.CRYPTOKEY";
        /// <summary>
        /// Length passed to the key generator for the crypto key; the API secret key uses 32.
        /// </summary>
        private const byte SYNCHRONIZER_CRYPTO_KEY_LENGTH = 16;

        public const string SYNCHRONIZER_API_SECRET_KEY_SETTINGS_KEY = "SYNCHRONIZER.APISECRETKEY";
        private const byte SYNCHRONIZER_API_SECRET_KEY_LENGTH = 32;
        
        public const string SYNCHRONIZER_ANALYTICS_ON_SETTINGS_KEY = "SYNCHRONIZER.ANALYTICSON";

        /// <summary>
        /// The constructor rejects null, but an empty string still gets through, and
        /// SynchronizerGuid checks for that case.
        /// </summary>
        private readonly string webConfigLocation;
        private readonly ISyncProfileService syncProfileService;
        private readonly IAnalyticsConfigurationService analyticsConfigurationService;
        private readonly IKeyGenerator keyGenerator;
        private readonly IApplicationSettingsRepository applicationSettingsRepository;

        /// <summary>
        /// Holds the key once it is resolved, so the store is read only on first access; later
        /// changes to the stored row are not seen by this instance.
        /// </summary>
        private Lazy<string> synchronizerCryptoKey;
        private Lazy<string> synchronizerApiSecretKey;

        public ApplicationSettingsService(
            ISyncProfileService syncProfileService,
            string webConfigLocation,
            IKeyGenerator keyGenerator,
            IAnalyticsConfigurationService analyticsConfigurationService,
            IApplicationSettingsRepository applicationSettingsRepository)
        {
            this.syncProfileService = syncProfileService ?? throw new ArgumentNullException(nameof(syncProfileService));
            this.webConfigLocation = webConfigLocation ?? throw new ArgumentNullException(nameof(webConfigLocation));
            this.analyticsConfigurationService = analyticsConfigurationService ?? throw new ArgumentNullException(nameof(analyticsConfigurationService));
            this.keyGenerator = keyGenerator;
            this.applicationSettingsRepository = applicationSettingsRepository ?? throw new ArgumentNullException(nameof(applicationSettingsRepository));

            // ExecutionAndPublication lets only one thread run the factory, so concurrent first
            // reads cannot both find no row and then both insert a key under the same setting
            // name.
            synchronizerApiSecretKey = new Lazy<string>(() => GetKeyFromSettingsOrGenerateNew(SYNCHRONIZER_API_SECRET_KEY_SETTINGS_KEY, SYNCHRONIZER_API_SECRET_KEY_LENGTH), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
            synchronizerCryptoKey = new Lazy<string>(() => GetKeyFromSettingsOrGenerateNew(SYNCHRONIZER_CRYPTO_KEY_SETTINGS_KEY, SYNCHRONIZER_CRYPTO_KEY_LENGTH), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
        }

        public bool IsAnalyticsOn {
            // Nothing is cached, so each read queries the service and each write goes straight to
            // the database.
            get => analyticsConfigurationService.IsAnalyticsOn();
            set => analyticsConfigurationService.UpdateAnalyticsConfigurationInDb(value);
        }

        public Guid SynchronizerGuid {
            get
            {
                // A path that is not empty but points to no file gets past this check and fails
                // later in XmlDocument.Load.
                if (string.IsNullOrEmpty(webConfigLocation))
                {
                    throw new FileNotFoundException("web.config file was not found, file path: " + webConfigLocation);
                }

                return GetSyncIdOrDefault();
            }
        }

        public string SynchronizerCryptoKey
        {
            get => synchronizerCryptoKey.Value;
        }

        public string SynchronizerApiSecretKey
        {
            get => synchronizerApiSecretKey.Value;
        }

        public string GetSetting(string key) {
            // Returns whatever the repository gives back for the key.
            return applicationSettingsRepository.GetByKey(key);
        }

        public void SetSetting(string key, string value) {
            // Wraps the single pair in an array, so single and batch writes share one Save path.
            SetSettings(new[] { new KeyValuePair<string, string>(key, value) });
        }

        public void SetSettings(params KeyValuePair<string, string>[] settings) {
            applicationSettingsRepository.Save(settings);
        }

        /// <summary>
        /// Looks up the setting by its key. If a row exists, its stored value is returned whatever
        /// its length. Otherwise a new key is generated, added, saved and returned. The context is
        /// disposed on both paths.
        /// </summary>
        private string GetKeyFromSettingsOrGenerateNew(string settingKey, byte keyLength)
        {
            using (var syncContext = syncProfileService.GetApplicationSettingsContext())
            {
                var dbSetting = syncContext.ApplicationSettings.Find(settingKey);
                if (dbSetting != null)
                {
                    return dbSetting.Value;
                }
                // A fresh GUID string is the seed for each generation, so two missing settings get
                // keys from different seeds.
                var newKey = this.keyGenerator.GenerateKey(Guid.NewGuid().ToString(), keyLength);
                var newdDbSetting = new ApplicationSetting(settingKey, newKey);
                syncContext.ApplicationSettings.Add(newdDbSetting);
                syncContext.SaveChanges();
                return newdDbSetting.Value;
            }
        }

        /// <summary>
        /// Loads the whole file on every call. A missing node gives Guid.Empty. A node without a
        /// value attribute throws NullReferenceException, and text that is not a GUID makes
        /// Guid.Parse throw FormatException.
        /// </summary>
        private Guid GetSyncIdOrDefault()
        {
            var configXmlDoc = new XmlDocument();
            configXmlDoc.Load(webConfigLocation);
            XmlNode syncIdNode = configXmlDoc.SelectSingleNode(SYNCHRONIZER_ID_XPATH);
            
            return syncIdNode == null
                ? Guid.Empty
                : Guid.Parse(syncIdNode.Attributes["value"].Value);
        }
    }
}
