/*
 * Supplies the InstanceInfo that every event constructor takes as its first argument.
 */
namespace ZaldaLor.Synchronizer.Analytics
{
    public interface IInstanceInfoProvider
    {
        InstanceInfo GetInstanceInfo();
    }
}
