/*
 * Scan configuration entity keyed by Guid, holding a Jira URL, a stored key string and the list of
 * repository configs, and exported under the ICheckinsScanConfigExport contract.
 * FromCheckinsConfigurationRequest builds one from an incoming request, turning each repository
 * request into a TfsRepository; the Guid is not set by that path.
 */
using ZaldaLor.Synchronizer.Models.Export;
using Synchronizer.WebApi.Contracts;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace ZaldaLor.Synchronizer.Domain.scan
{
    [ExportAs(typeof(ICheckinsScanConfigExport))]
    public class JiraCheckinsScanConfig : ICheckinsScanConfigExport
    {
        public static JiraCheckinsScanConfig FromCheckinsConfigurationRequest(CheckinsConfigurationRequest checkinsConfigurationRequest)
        {
            JiraCheckinsScanConfig jiraCheckinsScanConfig = new JiraCheckinsScanConfig();
            jiraCheckinsScanConfig.JiraUrl = checkinsConfigurationRequest.JiraUrl;
            // The request's Password is stored as given in CryptoKey, which has a 4000-character
            // limit.
            jiraCheckinsScanConfig.CryptoKey = checkinsConfigurationRequest.Password;
            // A null Repositories array becomes an empty one, so RepoConfigs is always a list
            // (possibly empty) and never null on this path.
            TfsRepositoryRequest[] source = checkinsConfigurationRequest.Repositories ?? new TfsRepositoryRequest[0];
            jiraCheckinsScanConfig.RepoConfigs = source.Select(TfsRepository.FromTfsRepositoryRequest).ToList();
            return jiraCheckinsScanConfig;
        }

        public JiraCheckinsScanConfig()
        {
        }

        public JiraCheckinsScanConfig(Guid guid, string jiraUrl)
        {
            Guid = guid;
            JiraUrl = jiraUrl;
        }

        /// <summary>
        /// Primary key; the parameterless constructor and FromCheckinsConfigurationRequest both
        /// leave it at Guid.Empty until the caller assigns one.
        /// </summary>
        [Key]
        public Guid Guid { get; set; }

        [MaxLength(2000)]
        public string JiraUrl { get; set; }

        [MaxLength(4000)]
        public string CryptoKey { get; set; }

        public virtual List<TfsRepository> RepoConfigs { get; set; }
    }
}
