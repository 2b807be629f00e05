/*
 * Health check outcome, where NotTested is 0 and so is the enum's default value.
 */
using System;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Models
{
    [Serializable]
    public enum HealthCheckStatus
    {
        NotTested = 0,
        Ok,
        Warn,
        Error
    }
}
