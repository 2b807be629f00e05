using System;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services
{
    /// <summary>
    /// Gives the current time; tests can replace it.
    /// </summary>
    public interface IDateTimeProvider
    {
        /// <summary>
        /// Not UTC because mongodb is configured to pass DateTime as Local time
        /// </summary>
        /// <returns></returns>
        DateTime Now();
    }
}
