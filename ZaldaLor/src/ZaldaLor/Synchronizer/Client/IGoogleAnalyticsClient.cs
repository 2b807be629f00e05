using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Context;
using ZaldaLor.Synchronizer.Helpers;

namespace ZaldaLor.Synchronizer.Client
{
    /// <summary>
    ///     Client for Google Analytics.
    /// </summary>
    public interface IGoogleAnalyticsClient
    {
        /// <summary>
        ///     Sends event
        /// </summary>
        Task SendEvent(string category, string action, string label=null, int? value=null);

        /// <summary>
        ///     Sends event with additional data fields.
        /// </summary>
        Task SendEvent(string category, string action, Dictionary<string, string> additionalData, string label=null, int? value=null);

        /// <summary>
        ///     Sends timing track event
        /// </summary>
        Task SendTimingEvent(string category, string variable, TimeSpan value, string label=null);

        /// <summary>
        ///     Sends event regardless of the analytics setting
        /// </summary>
        Task SendSynchronousAnonymousEvent(string category, string action, string label=null, int? value=null);
    }
}
