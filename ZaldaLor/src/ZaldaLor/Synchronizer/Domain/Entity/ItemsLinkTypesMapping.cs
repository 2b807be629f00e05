/*
 * Entity that pairs a Jira link type number with a TFS link type name, with a flag that marks the
 * direction as inverted. It is serialized as a data contract and stored with a column that ties it
 * to its linking configuration.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace ZaldaLor.Synchronizer.Domain.Entity
{
    [DataContract]
    public class ItemsLinkTypesMapping
    {
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public int JiraLinkType { get; set; }

        [DataMember]
        [MaxLength(200)]
        public string TfsLinkType { get; set; }

        [DataMember]
        public bool IsLinkDirectionInverted { get; set; }
        
        /// <summary>
        /// Mapped to the column ItemsLinkingConfig_Id. It has no DataMember attribute, so it is
        /// left out of data contract serialization.
        /// </summary>
        [Column("ItemsLinkingConfig_Id")]
        public int ItemsLinkingConfigurationId { get; set; }
        
        public override string ToString()
        {
            // Example: an inverted mapping of 10 to "Related" prints
            // ItemsLinkTypesMapping[(10)<=x=>(Related)].
            string areDirectionsInverted = IsLinkDirectionInverted ? "<=x=>" : "<===>";
            return $"ItemsLinkTypesMapping[({JiraLinkType}){areDirectionsInverted}({TfsLinkType})]";
        }
    }
}
