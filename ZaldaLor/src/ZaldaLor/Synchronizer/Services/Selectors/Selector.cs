using System;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Services.Selectors.RawData;

namespace ZaldaLor.Synchronizer.Services.Selectors
{
    /// <summary>
    /// Selects a list of meta
    /// </summary>
    /// <typeparam name="T">The type of the meta data.</typeparam>
    public abstract class Selector<T> : ISelector<T>
    {
        /// <summary>
        /// Base class for all selectors. It fetches raw JSON once per Select call and lets the
        /// subclass extract the typed result.
        /// </summary>
        private readonly IFetchRawJiraData fetchRawJiraData;

        /// <summary>
        /// Object constructor.
        /// </summary>
        /// <param name="fetchRawJiraData">Raw data fetcher</param>
        protected Selector(IFetchRawJiraData fetchRawJiraData)
        {
            this.fetchRawJiraData = fetchRawJiraData ?? throw new ArgumentNullException(nameof(fetchRawJiraData));
        }

        /// <summary>
        /// Selects meta
        /// </summary>
        /// <returns>Selected meta</returns>
        public virtual T Select()
        {
            // Each Select call makes a fresh request, and nothing is cached between calls.
            var rawData = this.fetchRawJiraData.GetRawData();
            return this.ExtractFromRawData(rawData);
        }

        /// <summary>
        /// Extracts the interesting meta from the raw data.
        /// </summary>
        /// <param name="rawData">Raw data</param>
        /// <returns>Extracted meta</returns>
        protected abstract T ExtractFromRawData(JContainer rawData);
    }
}
