namespace ZaldaLor.Synchronizer.Services.Selectors.RawData
{
	using ZaldaLor.Synchronizer.Exceptions;
	using System;
	using Helpers;
	using Newtonsoft.Json.Linq;
	using ZaldaLor.Synchronizer.Common.Http;

	/// <summary>
	/// Handle fetching data from Jira with paging for Agile API
	/// </summary>
	public class FetchRawJiraDataWithPagingForAgileApi : FetchRawJiraData
	{
		/// <summary>
		/// Instantiate a FetchRawJiraDataWithPaging with given endpoint and credentials
		/// </summary>
		/// <param name="endpoint">Jira REST API endpoint</param>
		/// <param name="authentication">Jira credentials</param>
		/// <param name="startAt">StartAt parameter to override in endpoint url, null value if no parameter to override is required</param>
		/// <param name="maxResults">MaxResult paramater to override in endpoint url, null value if no parameter to override is required</param>
		public FetchRawJiraDataWithPagingForAgileApi(Uri endpoint, IAuthentication authentication, int? startAt = null, int? maxResults = null)
			: base(endpoint, authentication, startAt, maxResults)
		{
		}

		/// <summary>
		/// Get all pages of Raw Data argument from Jira
		/// </summary>
		/// <returns></returns>
		protected internal override JContainer GetJson()
		{
			JContainer rawJiraDataWithPaging = new JConstructor();

			bool isLast = true;
            Uri endpointWithQueryParam = endpoint;
            // The variable named isLast is actually true while more pages remain; the loop runs
            // until the reply says isLast is true or is missing.
            while (isLast)
            {
                JContainer rawData = JsonService.GetJson($"{endpointWithQueryParam}", authentication);

                // A missing "values" property or null reply is treated as a failure, while an
                // empty "values" array just ends paging.
                if (rawData?["values"] == null)
                    throw new HttpCommunicationException("Getting RawData from Jira ended with an empty result");

                if (!rawData["values"].HasValues)
                    break;

                rawJiraDataWithPaging.Add(rawData);

                // A reply without "isLast" counts as the last page.
                isLast = rawData["isLast"] != null && !rawData["isLast"].Value<bool>();

                if (isLast)
                {
                    var maxResult = rawData["maxResults"].Value<int>();
                    var startAt = rawData["startAt"].Value<int>();
                    // The next offset is startAt + maxResults from the reply, e.g. 0 + 50 gives
                    // startAt=50; the server's own page size is used, not a requested one.
                    endpointWithQueryParam = endpointWithQueryParam.AddParameter("startAt", (maxResult + startAt).ToString());

				}
			}

			return rawJiraDataWithPaging;
		}
	}
}
