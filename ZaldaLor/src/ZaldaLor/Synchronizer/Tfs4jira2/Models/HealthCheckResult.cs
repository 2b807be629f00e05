/*
 * Holds the result of a single health check and a named group of such results. A group's Status is
 * the most severe result by the enum's numeric value, and it is computed on every read. Failure is
 * tracked by a separate flag, which by default is derived from the status through IsFail.
 */
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Models
{
    public class HealthCheckResult
    {
        public string Message;
        public string Name;
        public HealthCheckStatus Status;
        public bool Failed;

        /// <summary>
        /// Defaults to NotTested with an empty message, and sets Failed from IsFail(status).
        /// </summary>
        public HealthCheckResult(string name, HealthCheckStatus status = HealthCheckStatus.NotTested, string message = "")
            :this(name, status, message, HealthCheckStatusMethods.IsFail(status))
        {
        }

        public HealthCheckResult(string name, HealthCheckStatus status, string message, bool failed)
        {
            Name = name;
            Status = status;
            Message = message;
            Failed = failed;
        }
    }

    public class HealthCheckResultGroup
    {
        public List<HealthCheckResult> CheckResults;
        public string Name;
        public long Miliseconds;

        public HealthCheckResultGroup(string name = "")
        {
            Name = name;
            CheckResults = new List<HealthCheckResult>();
        }

        public HealthCheckStatus Status => FindMostSevereStatusInGroup();

        /// <summary>
        /// Keeps the highest numeric status, starting from NotTested. An empty group reports
        /// NotTested, and statuses numbered lower than NotTested never win.
        /// </summary>
        private HealthCheckStatus FindMostSevereStatusInGroup()
        {
            var severity = HealthCheckStatus.NotTested;

            foreach (var checkResult in CheckResults)
            {
                if ((int) checkResult.Status > (int) severity)
                {
                    severity = checkResult.Status;
                }
            }

            return severity;
        }

        public bool HasFailed()
        {
            // Checks the Failed flags, not Status, so a result built with an explicit failed value
            // decides the outcome.
            return CheckResults.Exists(status => status.Failed);
        }

        public void Add(HealthCheckResult source)
        {
            CheckResults.Add(source);
        }

        /// <summary>
        /// Appends the other group's result objects; the other group's Name and Miliseconds are not
        /// taken.
        /// </summary>
        public void AddRange(HealthCheckResultGroup source)
        {
            CheckResults.AddRange(source.CheckResults);
        }
    }
}
