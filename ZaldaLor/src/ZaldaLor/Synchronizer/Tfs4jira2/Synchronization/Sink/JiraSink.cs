/*
 * Writes the changes held in a Jira issue model back to Jira over its REST API. It saves the
 * parent (epic) field first, then the issue links to remove and add, then the remote links through
 * JiraRemoteLinksSink. All requests go through the same JsonServiceWrapper and authentication
 * against the profile's Jira URL. Each request passes the status code expected on success.
 */
using System;
using System.Collections.Generic;
using log4net;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using System.Net;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.RemoteLinks;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sink
{
    public class JiraSink : IJiraSink
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraSink));

        private readonly JsonServiceWrapper jsonServiceWrapper;
        private readonly SynchronizationProfile synchronizationProfile;
        private readonly JiraRemoteLinksSink jiraRemoteLinksSink;
        private readonly IAuthentication authentication;

        public JiraSink(SynchronizationProfile synchronizationProfile, IAuthentication authentication)
            : this(synchronizationProfile, new JsonServiceWrapper(), authentication)
        {
        }

        public JiraSink(SynchronizationProfile synchronizationProfile, JsonServiceWrapper jsonServiceWrapper, IAuthentication authentication)
        {
            this.synchronizationProfile = synchronizationProfile;
            this.jsonServiceWrapper = jsonServiceWrapper;
            this.authentication = authentication;
            // The remote-links sink shares this sink's wrapper, profile and authentication.
            jiraRemoteLinksSink = new JiraRemoteLinksSink(jsonServiceWrapper, synchronizationProfile, authentication);
        }

        /// <summary>
        /// The order matters when something fails: if the epic update or link saving throws, the
        /// later steps, including remote links, do not run.
        /// </summary>
        public void SaveJiraIssue(IJiraIssue jiraIssueModel)
        {
            SaveIssueEpicField(jiraIssueModel);
            SaveIssueLinks(jiraIssueModel);
            jiraRemoteLinksSink.Save(jiraIssueModel);
        }

        private void SaveIssueEpicField(IJiraIssue jiraIssueModel)
        {
            // Nothing is sent unless the parent was marked dirty, and this method does not reset
            // that flag.
            if (!jiraIssueModel.Parent.IsDirty)
            {
                return;
            }

            var jiraFields = new IssueFieldsUpdateData();

            // Parent.Name holds the Jira field id used for the parent. When it has no value, no
            // field is added, and the count check below returns without sending a request.
            jiraIssueModel.Parent.Name.IfSome(parentFieldId =>
            {
                jiraFields.AddField(parentFieldId, jiraIssueModel.ParentKey);
            });

            if (jiraFields.fields.Count <= 0)
            {
                return;
            }

            Log.Debug($"Saving Jira issue's {jiraIssueModel} Epic Link");

            // Sent with PUT to the issue's REST URL, expecting 204 No Content.
            jsonServiceWrapper.PutJson(synchronizationProfile.JiraUrl + "/rest/api/latest/issue/" + jiraIssueModel.Key,
                authentication, jiraFields, HttpStatusCode.NoContent);
        }

        private class IssueFieldsUpdateData
        {
            /// <summary>
            /// Dictionary.Add throws on a repeated field id; only one field is added per request
            /// here.
            /// </summary>
            public readonly Dictionary<string, object> fields = new Dictionary<string, object>();

            public void AddField(string fieldId, object issueFieldObject)
            {
                fields.Add(fieldId, issueFieldObject);
            }
        }

        private void SaveIssueLinks(IJiraIssue jiraIssueModel)
        {
            // Removal and addition run independently, so a failure in one does not stop the other.
            // Both lists are cleared in finally blocks whether or not their requests succeed, so
            // failed links are not retried on a later save of the same model. When both steps
            // fail, only the addition's exception is rethrown.
            Exception lastException = null;
            try
            {
                // The first failing removal stops the rest of the removals in this loop.
                foreach (var linkToRemove in jiraIssueModel.IssueLinks.ToRemove)
                {
                    SendRemoveLinkRequest(linkToRemove);
                }
            }
            catch (Exception e)
            {
                Log.Warn("Failed to remove issue links from Jira issue");
                lastException = e;
            }
            finally
            {
                jiraIssueModel.IssueLinks.ToRemove.Clear();
            }

            try
            {
                foreach (var linkToAdd in jiraIssueModel.IssueLinks.ToAdd)
                {
                    SendCreateLinkRequest(linkToAdd);
                }
            }
            catch (Exception e)
            {
                Log.Warn("Failed to add issue links to Jira issue");
                lastException = e;
            }
            finally
            {
                jiraIssueModel.IssueLinks.ToAdd.Clear();
            }

            if (lastException != null)
            {
                throw lastException;
            }
        }

        private void SendRemoveLinkRequest(JiraIssueLink linkToRemove)
        {
            Log.Debug($"Trying to remove link: {linkToRemove}");

            // Deletes the link by its Jira link id, expecting 204 No Content.
            jsonServiceWrapper.DeleteJson(
                $"{synchronizationProfile.JiraUrl}/rest/api/latest/issueLink/{linkToRemove.LinkId}", authentication, null,
                HttpStatusCode.NoContent);
        }

        private void SendCreateLinkRequest(JiraIssueLink linkToAdd)
        {
            Log.Debug($"Trying to add link: {linkToAdd}");

            var requestDataObject = JiraIssueLinkToPostDataObject(linkToAdd);
            jsonServiceWrapper.PostJson(synchronizationProfile.JiraUrl + "/rest/api/latest/issueLink",
                authentication, requestDataObject, HttpStatusCode.Created);
        }

        /// <summary>
        /// Builds the issueLink POST body: the link type by id, and the inward and outward issues
        /// by key.
        /// </summary>
        private object JiraIssueLinkToPostDataObject(JiraIssueLink linkToAdd)
        {
            return new
            {
                type = new
                {
                    id = linkToAdd.TypeId
                },
                inwardIssue = new
                {
                    key = linkToAdd.InwardIssueKey
                },
                outwardIssue = new
                {
                    key = linkToAdd.OutwardIssueKey
                }
            };
        }
    }
}
