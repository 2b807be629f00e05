/*
 * Contract with one method that checks a string value.
 */
namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    public interface AllowedValues
    {
        void Check(string value);
    }
}
