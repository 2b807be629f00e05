/*
 * Uploads a local file as an attachment to a Jira issue over the REST API, using basic
 * authentication. On success it reports the new attachment's id, content URL and file name. Any
 * failure is logged and swallowed instead of rethrown. The local file is passed for deletion in
 * every case, whether the upload succeeds or fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments.Jira
{
    /// <summary>
    /// Holds what Jira returned for an uploaded attachment. An Id of 0 with empty strings means
    /// that no result was obtained.
    /// </summary>
    public class JiraAttUploadResult
    {
        public int Id { get; }
        public string Url { get; }
        public string FileName { get; }
        public JiraAttUploadResult(int id, string url, string filename)
        {
            Id = id;
            Url = url;
            FileName = filename;
        }
    }

    public class JiraAttachmentUploader : IJiraAttachmentUploader
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraAttachmentUploader));

        /// <summary>
        /// DateParseHandling.None keeps date-like JSON strings as strings instead of turning them
        /// into DateTime values.
        /// </summary>
        private static readonly JsonSerializer jsonSerializer = new JsonSerializer {
            DateParseHandling = DateParseHandling.None
        };

        public void PostAttachmentToJira(string issueKey, string filePath, SynchronizationProfile syncProfile, out JiraAttUploadResult result)
        {
            Log.Debug("Posting attachment: " + filePath + " to Jira issue " + issueKey);
            // This default stays as the result when the upload fails, when the status is not OK,
            // when the response has no stream, or when parsing fails.
            result = new JiraAttUploadResult(0, String.Empty, String.Empty);
            try
            {
                string URL = syncProfile.JiraUrl + "/rest/api/latest/issue/" + issueKey + "/attachments";

                Action<HttpWebRequest> configureRequest = r =>
                {
                    BasicAuth.Create(syncProfile.JiraUser, syncProfile.JiraPassword).AddTo(r);
                    // Jira refuses attachment POSTs that lack this header.
                    r.Headers["X-Atlassian-Token"] = "nocheck";
                };

                var formItems = new Dictionary<string,string>();
                formItems.Add("file", "file://" + filePath);

                using (var response = FormUpload.multipartFormDataPost(URL, configureRequest, formItems))
                {
                    // Only 200 counts as success. Any other status is thrown and ends up in the
                    // catch below.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new WebException(String.Format("Failed to upload attachment, error code: {0}", response.StatusCode));
                    }

                    using (var responseStream = response.GetResponseStream())
                    {
                        if (responseStream != null)
                        {
                            result = GetResultFromJiraUploadAttachmentResponse(responseStream);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged only, so callers must check result.Id to detect a failed
                // upload.
                Log.Warn("Error saving attachment." + e.GetType().Name + ": " + e.Message + ". filePath: " + filePath + " issueKey: " + issueKey + "'.");
            }
            finally
            {
                // This runs after success and after failure alike, so the caller must not rely on
                // the file after this call.
                AttachmentPathUtils.SafeDelete(filePath);
            }
        }

        private JiraAttUploadResult GetResultFromJiraUploadAttachmentResponse(Stream responseStream)
        {
            using (var streamReader = new StreamReader(responseStream))
            using(var jsonTextReader = new JsonTextReader(streamReader))
            {
                try
                {
                    // The response is a JSON array, and only its first element is read. For
                    // example, [{"id":42,"content":"...","filename":"a.png"}] gives Id 42.
                    var jArray = (JContainer)jsonSerializer.Deserialize(jsonTextReader);

                    return new JiraAttUploadResult(
                        id: (int)jArray[0]["id"],
                        url: (string)jArray[0]["content"],
                        filename: (string)jArray[0]["filename"]);
                }
                catch (Exception ex)
                {
                    // A missing element, a missing field or a field of the wrong type ends up
                    // here. The outer catch then logs it.
                    throw new System.Net.Http.HttpRequestException("Retrieving Jira att result from HTTP response failed", ex);
                }
            }
        }
    }
}
