/*
 * Check returns nothing, so an implementation can signal a rejected value only by throwing or
 * through side effects.
 */
namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
	public interface IAllowedValues
	{
		void Check(string value);
	}
}
