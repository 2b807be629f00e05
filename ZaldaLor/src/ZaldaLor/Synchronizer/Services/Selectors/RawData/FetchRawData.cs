/*
 * Downloads JSON from a configured endpoint with the given authentication, and wraps every
 * failure, a null result included, in a FetchRawDataException that carries the endpoint.
 * GetRawData is the fixed entry point and calls the overridable GetJson. The paging subclass
 * therefore changes only how the JSON is fetched and keeps the same error wrapping.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using log4net;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Exceptions;

namespace ZaldaLor.Synchronizer.Services.Selectors.RawData
{
	public class FetchRawData : IFetchRawData
	{
		public FetchRawData(Uri endpoint, IAuthentication authentication)
		{
			this.endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
			this.authentication = authentication ?? throw new ArgumentNullException(nameof(authentication));
		}

		public JContainer GetRawData()
		{
			try
			{
				JContainer ret = GetJson();
				// The null check sits inside the try, so this exception is also caught below and
				// rethrown as a FetchRawDataException.
				if (ret == null)
				{
					throw new HttpRequestException("Received null response from valid endpoint.");
				}

				return ret;
			}
			catch (Exception ex)
			{
				throw new FetchRawDataException(endpoint, ex);
			}
		}

		/// <summary>
		///     Subclasses can extend logic for downloading JSON from the Jira Server endpoint.
		/// </summary>
		protected internal virtual JContainer GetJson()
		{
			return JsonService.GetJson(endpoint.ToString(), authentication);
		}

		protected readonly Uri endpoint;
		protected readonly IAuthentication authentication;
	}

	public class FetchRawDataWithPaging : FetchRawData
	{
		public FetchRawDataWithPaging(Uri endpoint, IAuthentication authentication) : base(endpoint, authentication)
		{
		}

		protected internal override JContainer GetJson()
		{
			JContainer json = new JConstructor();
			var IsLast = true;
			int startAt = 0;

			// The loop repeats while a page reports isLast as false, and a page with no isLast
			// ends the loop once it is added. The offset is appended directly to the endpoint
			// text, so the endpoint must end where a number can follow.
			while (IsLast)
			{
				JContainer jsonPart = JsonService.GetJson($"{endpoint}{startAt}", authentication);
				if (jsonPart?["values"] == null)
					throw new HttpCommunicationException("Getting RawData from Jira ended with an empty result");

				// An empty values array ends paging without adding that page.
				if (!jsonPart["values"].HasValues)
					break;

				json.Add(jsonPart);

				IsLast = jsonPart["isLast"] != null && !jsonPart["isLast"].Value<bool>();
				// The next offset is startAt plus maxResults: startAt 0 with maxResults 50
				// requests offset 50 next.
				startAt = jsonPart["maxResults"].Value<int>() + jsonPart["startAt"].Value<int>();
			}

			return json;
		}
	}
}
