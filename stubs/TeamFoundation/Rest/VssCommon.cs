// Stands in for the REST-side part of Microsoft.VisualStudio.Services.Common (client library not served here):
// credentials, request settings, the Vss exceptions and the extension helpers the project borrows.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Microsoft.VisualStudio.Services.Common
{
    /// <summary>Credentials a connection sends with each request. Partial: the SOAP side adds its Windows constructor.</summary>
    public partial class VssCredentials
    {
        public VssCredentials()
        {
        }

        /// <summary>Network credentials for the handler (NTLM / Negotiate), if any.</summary>
        internal System.Net.ICredentials NetworkCredentials { get; set; }

        /// <summary>Adds what these credentials put on a request (e.g. an Authorization header).</summary>
        internal virtual void ApplyTo(HttpRequestMessage request)
        {
        }
    }

    /// <summary>Basic authentication: user name and password or personal access token.</summary>
    public class VssBasicCredential : VssCredentials
    {
        private readonly string userName;
        private readonly string password;

        public VssBasicCredential(string userName, string password)
        {
            this.userName = userName ?? string.Empty;
            this.password = password ?? string.Empty;
        }

        internal override void ApplyTo(HttpRequestMessage request)
        {
            var token = Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", token);
        }
    }

    public class VssHttpRequestSettings
    {
        public VssHttpRequestSettings()
        {
            SendTimeout = TimeSpan.FromSeconds(100);
        }

        public TimeSpan SendTimeout { get; set; }
    }

    [Serializable]
    public class VssException : ApplicationException
    {
        public VssException(string message) : base(message)
        {
        }

        public VssException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>The server answered a request with an error.</summary>
    [Serializable]
    public class VssServiceException : VssException
    {
        public VssServiceException(string message) : base(message)
        {
        }

        public VssServiceException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>The server refused the credentials (HTTP 401).</summary>
    [Serializable]
    public class VssUnauthorizedException : VssException
    {
        public VssUnauthorizedException(string message) : base(message)
        {
        }
    }

    public static class DictionaryExtensions
    {
        public static V GetValueOrDefault<K, V>(this IDictionary<K, V> dictionary, K key, V defaultValue = default(V))
        {
            return dictionary != null && key != null && dictionary.TryGetValue(key, out var value) ? value : defaultValue;
        }

        /// <summary>Reads a value and converts it to T; false when the key is missing or the value does not convert.</summary>
        public static bool TryGetValue<T>(this IDictionary<string, object> dictionary, string key, out T value)
        {
            value = default(T);
            if (dictionary == null || !dictionary.TryGetValue(key, out var raw) || raw == null)
            {
                return false;
            }

            if (raw is T typed)
            {
                value = typed;
                return true;
            }

            try
            {
                var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                value = (T)Convert.ChangeType(raw, target, System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException)
            {
                return false;
            }
        }
    }

    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> collection, Action<T> action)
        {
            foreach (var item in collection)
            {
                action(item);
            }
        }

        public static void Add<TKey, TValue>(this IList<KeyValuePair<TKey, TValue>> list, TKey key, TValue value)
        {
            list.Add(new KeyValuePair<TKey, TValue>(key, value));
        }

        public static TCollection AddRange<T, TCollection>(this TCollection collection, IEnumerable<T> values) where TCollection : ICollection<T>
        {
            foreach (var value in values)
            {
                collection.Add(value);
            }

            return collection;
        }
    }

    public static class DateTimeExtensions
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Seconds since 1970-01-01 UTC.</summary>
        public static long ToUnixEpochTime(this DateTime dateTime)
        {
            return (long)(dateTime.ToUniversalTime() - UnixEpoch).TotalSeconds;
        }
    }

    public static class UriExtensions
    {
        /// <summary>Appends path segments to the builder's path, one slash between each.</summary>
        public static UriBuilder AppendPathSegments(this UriBuilder uriBuilder, params string[] segments)
        {
            var path = uriBuilder.Path.TrimEnd('/');
            foreach (var segment in segments)
            {
                path += "/" + segment.Trim('/');
            }

            uriBuilder.Path = path;
            return uriBuilder;
        }
    }
}
