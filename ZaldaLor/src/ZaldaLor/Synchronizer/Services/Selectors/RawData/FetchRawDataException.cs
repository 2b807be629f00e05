namespace ZaldaLor.Synchronizer.Services.Selectors.RawData
{
    using System;
    using Exceptions;

    /// <summary>
    /// Exception to indicate that data fetch from Raw Data (Jira) has failed
    /// </summary> 
    [Serializable]
    public class FetchRawDataException : Exception
    {
        /// <summary>
        /// Jira URL endpoint or null
        /// </summary> 
        public Uri Endpoint { get; }

        /// <summary>
        /// Create an FetchRawDataException
        /// </summary>
        public FetchRawDataException()
            : base()
        {
        }

        /// <summary>
        /// Create an FetchRawDataException with message
        /// </summary>
        /// <param name="message">Exception message</param>
        public FetchRawDataException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Create an FetchRawDataException
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="innerException">Inner Exception</param>
        public FetchRawDataException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Create an FetchRawDataException with JiraURL and Inner Exception. 
        /// </summary>
        /// <param name="endpoint">Jira URL endpoint</param>
        /// <param name="innerException">the exception.</param>
        public FetchRawDataException(Uri endpoint, Exception innerException)
            : base(GetMessage(endpoint), innerException)
        {
            // Only this constructor sets Endpoint; the others leave it null.
            this.Endpoint = endpoint;
        }

        private static string GetMessage(Uri endpoint)
        {
            return $"Failed to fetch data from endpoint {endpoint}";
        }
    }
}
