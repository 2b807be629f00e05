/*
 * Per-profile query filters: a JQL text for Jira and a WIQL text for Azure, each with its own
 * enable flag. They are stored in the table QueryFilters with a key shared with the owning
 * SyncProfile. A filter can be overwritten from another filter or copied for a new profile.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using ZaldaLor.Synchronizer.Models.Export;

namespace ZaldaLor.Synchronizer.Domain.Entity
{
    [ExportAs(typeof(ISynchronizationQueryFilterExport))]
    [Table("QueryFilters")]
    public class SynchronizationQueryFilter : ISynchronizationQueryFilterExport
    {
        /// <summary>
        /// The primary key is also the foreign key to SyncProfile, so each profile has at most one
        /// filter row.
        /// </summary>
        [Key]
        [ForeignKey("SyncProfile")]
        public Guid Id { get; set; }
        
        [DataMember]
        public bool JiraFilteringEnabled { get; set; }
        
        [DataMember]
        public string JqlFilterText { get; set; }
        
        [DataMember]
        public bool AzureFilteringEnabled { get; set; }
        
        [DataMember]
        public string WiqlFilterText { get; set; }
        
        public virtual SyncProfile SyncProfile { get; set; }

        /// <summary>
        /// Copies only the four filter settings and returns this so calls can be chained. Id and
        /// SyncProfile stay unchanged.
        /// </summary>
        public SynchronizationQueryFilter UpdateWithOtherFilter(SynchronizationQueryFilter sourceFilter)
        {
            JiraFilteringEnabled = sourceFilter.JiraFilteringEnabled;
            JqlFilterText = sourceFilter.JqlFilterText;
            AzureFilteringEnabled = sourceFilter.AzureFilteringEnabled;
            WiqlFilterText = sourceFilter.WiqlFilterText;
            return this;
        }

        /// <summary>
        /// The copy has an empty Guid Id and no SyncProfile, so it belongs to no profile until
        /// those are set.
        /// </summary>
        public SynchronizationQueryFilter CopyForNewProfile()
        {
            return new SynchronizationQueryFilter
            {
                JiraFilteringEnabled = JiraFilteringEnabled,
                AzureFilteringEnabled = AzureFilteringEnabled,
                JqlFilterText = JqlFilterText,
                WiqlFilterText = WiqlFilterText
            };
        }
    }
}
