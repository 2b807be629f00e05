/*
 * Builds a downloadable JSON snapshot of the synchronizer's configuration: a version string, all
 * sync profiles and all check-ins scan configs, each list read through its own context from the
 * profile service. ExportConfiguration serializes them with one shared serializer that takes
 * property lists from ExportContractResolver and writes enums as names. It then returns an
 * in-memory stream positioned at its start.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Domain.scan;
using ZaldaLor.Synchronizer.Models.Export;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZaldaLor.Synchronizer.Services
{
    public class ConfigurationExportService : IConfigurationExportService
    {
        private static readonly JsonSerializer _serializer = new JsonSerializer
        {
            ContractResolver = new ExportContractResolver(),
            Converters = { new StringEnumConverter() }
        };

        private readonly ISyncProfileService syncProfileService;

        public ConfigurationExportService(ISyncProfileService syncProfileService)
        {
            this.syncProfileService = syncProfileService ?? throw new ArgumentNullException(nameof(syncProfileService));
        }

        private IEnumerable<SyncProfile> GetSyncProfiles()
        {
            using (var context = syncProfileService.GetContext<ISynchronizationProfileContext>())
            {
                // ToList runs the query while the context is still open, because a deferred query
                // would only be enumerated after the context is disposed.
                return context.Profiles.ToList();
            }
        }

        private IEnumerable<JiraCheckinsScanConfig> GetCheckinsScanConfigs()
        {
            using (var context = syncProfileService.GetContext<IRepositoryScanningContext>())
            {
                return context.Configs.ToList();
            }
        }

        public Stream ExportConfiguration()
        {
            var stream = new MemoryStream();
            var streamWriter = new StreamWriter(stream);
            var export = new ConfigurationExport
            {
                SynchronizerVersion = $"{BuildInfo.Version} ({BuildInfo.BuildNumber})",
                Profiles = GetSyncProfiles(),
                CheckinsScanConfigs = GetCheckinsScanConfigs(),
            };
            _serializer.Serialize(streamWriter, export);
            // Flush moves the buffered text into the memory stream. The writer is left undisposed
            // because disposing a StreamWriter also closes the stream being returned.
            streamWriter.Flush();
            // Rewinds the stream so the caller reads from the first byte rather than from the end.
            stream.Position = 0;
            return stream;
        }
    }
}
