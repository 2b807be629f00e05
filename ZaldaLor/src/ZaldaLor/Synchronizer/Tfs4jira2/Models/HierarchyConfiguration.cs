/*
 * Serializable hierarchy-sync settings for a profile, which can be built from a
 * SynchronizationProfile. The profile constructor copies the link type, the inversion flag,
 * whether sync is on and the epic-link flag.
 */
using System.Runtime.Serialization;
using ZaldaLor.Synchronizer.Domain;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Models
{
    [DataContract]
    public class HierarchyConfiguration
    {
        [DataMember]
        public bool Enabled { get; set; }
        [DataMember]
        public bool UseEpicLinks { get; set; }
        [DataMember]
        public int JiraLinkId { get; set; }
        [DataMember]
        public bool JiraLinkIsInverted { get; set; }
        [DataMember]
        public string JiraLinkTitle { get; set; }

        public HierarchyConfiguration() { }

        /// <summary>
        /// JiraLinkTitle is not set here, so it stays null.
        /// </summary>
        public HierarchyConfiguration(SynchronizationProfile synchronizationProfile)
        {
            JiraLinkId = synchronizationProfile.HierarchyJiraLinkType;
            JiraLinkIsInverted = synchronizationProfile.HierarchyJiraLinkIsInverted;
            Enabled = synchronizationProfile.HierarchySyncIsOn;
            UseEpicLinks = synchronizationProfile.HierarchyUseEpicLinks;
        }
    }
}
