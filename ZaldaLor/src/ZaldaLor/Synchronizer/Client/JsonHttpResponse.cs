/*
 * Wraps an HTTP status code and a response body, and reads the body lazily either as parsed JSON
 * or as raw text. Each form is cached after its first read, so later calls return the stored value
 * without touching the content again.
 */
using System;
using Newtonsoft.Json;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ZaldaLor.Synchronizer.Client
{
	public class JsonHttpResponse
	{
		private readonly HttpStatusCode statusCode;
		private readonly HttpContent content;
		private JContainer contentAsJson;
		private string contentAsString;

		/// <summary>
		/// Dates stay plain strings instead of being parsed into DateTime values, so date text in
		/// the JSON is kept as sent.
		/// </summary>
		private static readonly JsonSerializer Serializer = new JsonSerializer
		{
			DateParseHandling = DateParseHandling.None
		};

		/// <summary>
		/// Leaves the status code at its default value and the content null.
		/// </summary>
		[Obsolete("Unit test constructor for mocks")]
		public JsonHttpResponse()
		{
		}

		public JsonHttpResponse(HttpStatusCode statusCode, HttpContent content)
		{
			this.statusCode = statusCode;
			this.content = content;
		}
		
		public virtual HttpStatusCode StatusCode => this.statusCode;

		public virtual async Task<JContainer> ContentAsJson()
		{
			if (this.contentAsJson != null)
			{
				return this.contentAsJson;
			}
			// The stream, the StreamReader and the JSON reader are all disposed when the method
			// returns.
			using var stream = await this.content.ReadAsStreamAsync().ConfigureAwait(false);
			using var sr = new StreamReader(stream);
			using var reader = new JsonTextReader(sr);
			this.contentAsJson = Serializer.Deserialize<JContainer>(reader);
			return contentAsJson;
		}
		public virtual async Task<string> ContentAsString()
		{
			if (this.contentAsString != null)
			{
				return contentAsString;
			}

			return this.contentAsString = await this.content.ReadAsStringAsync().ConfigureAwait(false);
		}
	}
}
