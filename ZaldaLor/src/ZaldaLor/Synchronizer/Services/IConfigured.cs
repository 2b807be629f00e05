/*
 * Declares a configuration callback contract that the rescheduling service also inherits.
 */
namespace ZaldaLor.Synchronizer.Services
{
    public interface IConfigured
    {
        void configured();
    }

    public interface ISchedulerService : IConfigured
    {
        void Reschedule();
    }
}
