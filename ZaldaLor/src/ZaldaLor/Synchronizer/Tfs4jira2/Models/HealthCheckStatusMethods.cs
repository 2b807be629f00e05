/*
 * Extension on HealthCheckStatus that treats only the Error value as a failure.
 */
namespace ZaldaLor.Synchronizer.Tfs4jira2.Models
{
    public static class HealthCheckStatusMethods
    {
        public static bool IsFail(this HealthCheckStatus status)
        {
            return status == HealthCheckStatus.Error;
        }
    }
}
