/*
 * Detects a Jira server's version string. For on-demand sites Version returns the cloud marker
 * without making a request. Otherwise it GETs the serverInfo REST endpoint with the given
 * authentication, reads the JSON "version" field and tags Data Center nodes. Any failure,
 * including a missing field, is logged and turned into the unknown version.
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common.Http;
using log4net;


namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.DiscoverVersion
{
    public class JiraVersion : IJiraVersion
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraVersion));
        
        private const string SERVER_INFO_REST_POINT = @"/rest/api/2/serverInfo";
        private const string DATA_CENTER_VERSION_SUFFIX = @" (DataCenter)";
        private const string DATA_CENTER_HEADER = "X-ANODEID";
        
        public SoftwareVersion Version(
            string jiraUrl, 
            bool onDemand,
            IAuthentication auth
        )
        {
            if(onDemand)
            {
                return SoftwareVersion.CloudVersion;
            }
            
            try
            {
                using (var response = GetHttpResponseFromUrl(jiraUrl, auth))
                {
                    return new SoftwareVersion(GetVersionFromWebResponse(response));
                }
            }
            catch (Exception e)
            {
                Log.Debug("Error occured when getting Jira version.", e);
                return SoftwareVersion.InvalidVersion;
            }
        }

        public string GetVersionFromWebResponse(WebResponse webResponse)
        {
            var jsonResult = GetResponseBodyAsJson(webResponse);
            // A Data Center node is recognised only by this header being present, not by the body;
            // e.g. "8.20.1" with the header becomes "8.20.1 (DataCenter)".
            bool isDatacenter = webResponse.Headers[DATA_CENTER_HEADER] != null;
            string version = jsonResult?["version"]?.Value<string>();

            // A null version also covers a body that is empty or not a JSON object, because
            // GetResponseBodyAsJson then yields null.
            if (string.IsNullOrEmpty(version))
            {
                throw new VersionDetectionError($"Could not read Jira version from server response ({webResponse.ResponseUri})");
            }
            
            if (!isDatacenter)
            {
                return version;
            }
            
            return version + DATA_CENTER_VERSION_SUFFIX; 
        }
        
        private WebResponse GetHttpResponseFromUrl(string jiraUrl, IAuthentication auth)
        {
            var request = WebRequest.CreateHttp(jiraUrl + SERVER_INFO_REST_POINT);
            auth.AddTo(request);
            return request.GetResponse();
        }
        
        private JObject GetResponseBodyAsJson(WebResponse webResponse)
        {
            // The as cast yields null for a JSON array or scalar instead of throwing.
            return JsonConvert.DeserializeObject(GetResponseBodyAsString(webResponse)) as JObject;
        }

        private string GetResponseBodyAsString(WebResponse webResponse)
        {
            // A null stream is treated as an empty body, which later fails the version check.
            var stream = webResponse.GetResponseStream();
            if(stream == null)
            {
                return string.Empty;
            }
            
            return new StreamReader(stream).ReadToEnd();
        }
    }
}
