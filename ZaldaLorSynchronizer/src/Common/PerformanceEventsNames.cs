/*
 * Fixed operation names for performance events: one for each attachment direction, one for comment
 * sync and one for each single-item direction. They are static readonly fields, not constants.
 */
namespace ZaldaLor.Synchronizer.Common
{
    public class PerformanceEventsNames
    {
        public static readonly string AttachmentsTfsToJira = "Attachments_Tfs_To_Jira";
        public static readonly string AttachmentsJiraToTfs = "Attachments_Jira_To_Tfs";
        public static readonly string CommentsSync = "Comments_Synchronization";
        public static readonly string SingleJiraToTfsItemSync = "Single_Jira_To_Tfs_Item_Synchronization";
        public static readonly string SingleTfsToJiraItemSync = "Single_Tfs_To_Jira_Item_Synchronization";

    }
}
