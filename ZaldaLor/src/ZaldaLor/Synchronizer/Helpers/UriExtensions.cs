/*
 * Sets one query parameter on a copy of the URI. It replaces any existing value for that name and
 * rebuilds the whole query string through HttpUtility.
 */
using System;
using System.Web;

namespace ZaldaLor.Synchronizer.Helpers
{
    public static class UriExtensions
    {
        public static Uri AddParameter(this Uri url, string paramName, string paramValue)
        {
            var uriBuilder = new UriBuilder(url);
            var paramCollection = HttpUtility.ParseQueryString(uriBuilder.Query);

            paramCollection[paramName] = paramValue;
            uriBuilder.Query = paramCollection.ToString();

            return uriBuilder.Uri;
        }
    }
}
