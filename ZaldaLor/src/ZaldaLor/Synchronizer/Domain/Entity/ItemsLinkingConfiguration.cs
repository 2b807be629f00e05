/*
 * Stored in the table ItemsLinkingConfigs. A linking configuration holds an Id and its list of
 * Jira-to-TFS link type mappings.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZaldaLor.Synchronizer.Domain.Entity
{
    [Table("ItemsLinkingConfigs")]
    public class ItemsLinkingConfiguration
    {
        public int Id { get; set; }
        
        public virtual List<ItemsLinkTypesMapping> LinkTypesMappings { get; set; }
    }
}
