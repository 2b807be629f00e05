/*
 * Enums for Jira project kinds. Undefined aliases Unknown and JiraServiceManagement aliases
 * ServiceDesk, so each pair shares one value and one default.
 */
namespace ZaldaLor.Synchronizer.Utils.Jira
{
	public enum JiraProjectType
	{
		Unknown,
		Undefined = Unknown,
		Classic,
		NextGen
	}
	public enum JiraProjectTypeKey
	{
		ServiceDesk,
		JiraServiceManagement = ServiceDesk,
		Other
	}
}
