/*
 * Root shape of a configuration export, holding the synchronizer version together with the
 * exported sync profiles and check-in scan configurations.
 */
using System.Collections.Generic;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Models.Export
{
    public class ConfigurationExport
    {
        public string SynchronizerVersion { get; set; }
        public IEnumerable<ISyncProfileExport> Profiles { get; set; }
        public IEnumerable<ICheckinsScanConfigExport> CheckinsScanConfigs { get; set; }
    }
}
