/*
 * Builds a createmeta result by paging through a project's issue types and then through each issue
 * type's fields, using the injected JSON service wrapper for every request. Each issue type page
 * is requested from the endpoint with maxResults and startAt query parameters, and each of its
 * issue types triggers further paged requests to the endpoint followed by the issue type id. The
 * gathered data is reshaped into a single projects, issuetypes and fields structure. The inherited
 * GetRawData calls GetJson, so any failure here reaches callers as a FetchRawDataException.
 */
namespace ZaldaLor.Synchronizer.Services.Selectors.RawData
{
    using System;
    using System.Collections;
    using LanguageExt;
    using log4net;
    using Newtonsoft.Json.Linq;
    using ZaldaLor.Synchronizer.Common.Http;
    using Tfs4jira2.Services;
    using static LanguageExt.Prelude;

    /// <summary>
    /// Use jira Create meta API https://developer.atlassian.com/cloud/jira/platform/rest/v2/api-group-issue/#api-api-2-issue-createmeta-get
    /// </summary>
    public class FetchRawJiraDataFromNewCreateMeta : FetchRawJiraData
    {
        /// <summary>
        /// Page sizes sent as maxResults; startAt is the page index times these values.
        /// </summary>
        private const int MAX_PAGE_SIZE_FOR_TYPES = 50;
        private const int MAX_PAGE_SIZE_FOR_FIELDS = 200;
        /// <summary>
        /// Caps on paging, so at most 10000 / 50 = 200 issue type pages and 10000 / 200 = 50 field
        /// pages per issue type are requested.
        /// </summary>
        private const int MAX_NUMBER_OF_ISSUE_TYPES_TO_FETCH_FROM_JIRA = 10000;
        private const int MAX_NUMBER_OF_FIELD_TYPES_TO_FETCH_FROM_JIRA = 10000;


        private readonly IJsonServiceWrapper jsonServiceWrapper;
        private readonly bool isJiraCloud;


        /// <summary>
        /// The JSON property that holds the issue type list depends on whether the target is Jira
        /// Cloud.
        /// </summary>
        private string IssueTypeField()
        {
            if (!isJiraCloud)
            {
                return "values";
            }

            return "issueTypes";
        }

        private string FieldDefName()
        {
            if (!isJiraCloud)
            {
                return "values";
            }

            return "fields";
        }



        public FetchRawJiraDataFromNewCreateMeta(Uri endpoint, IAuthentication authentication,
            IJsonServiceWrapper jsonServiceWrapper, bool jiraCloud)
            : base(endpoint, authentication)
        {
            this.jsonServiceWrapper = jsonServiceWrapper ?? throw new ArgumentNullException(nameof(jsonServiceWrapper));
            this.isJiraCloud = jiraCloud;
        }

        /// <summary>
        /// Get from jira data in compatibility with old selectors
        /// </summary>
        /// <returns>json</returns>
        protected internal override JContainer GetJson()
        {
            var issueTypeList = new JArray();

            var finished = false;
            // Stops when the reported total is reached or the page cap is hit, whichever comes
            // first.
            for (var page = 0;
                page
                < Math.Ceiling((double)MAX_NUMBER_OF_ISSUE_TYPES_TO_FETCH_FROM_JIRA / MAX_PAGE_SIZE_FOR_TYPES) &&
                finished == false; page++)
            {
                var jToken =
                    jsonServiceWrapper.GetJson(
                        $"{endpoint}?maxResults={MAX_PAGE_SIZE_FOR_TYPES}&startAt={page * MAX_PAGE_SIZE_FOR_TYPES}",
                        authentication);
                Log.Debug($"Got {page + 1} page of issue types");

                var total = jToken["total"].Value<int>();

                // For example, with total 120: page 0 gives 50 >= 120, false; page 1 gives 100,
                // false; page 2 gives 150, true, so three requests are made. A total of 0 finishes
                // after the first request.
                finished = page * MAX_PAGE_SIZE_FOR_TYPES + MAX_PAGE_SIZE_FOR_TYPES >= total;

                // A missing or empty list only skips this page; the loop still ends through
                // finished or the cap.
                if (jToken[IssueTypeField()] == null || !jToken[IssueTypeField()].HasValues)
                {
                    // Project ID or Project Key "???" not found or user not authorized.
                    continue;
                }

                foreach (var issue in jToken[IssueTypeField()].Children())
                {
                    issueTypeList.Add(ExtractIssueType(issue));
                }
            }

            return PrepareResponseFromIssueTypesList(issueTypeList);
        }

        /// <summary>
        /// Wraps the collected issue types as projects[0].issuetypes, the shape that existing
        /// selectors read.
        /// </summary>
        private static JObject PrepareResponseFromIssueTypesList(IEnumerable issuesTypesList)
        {
            var wrappedList = new JObject
            {
                new JProperty("issuetypes", issuesTypesList)
            };

            var projectsArray = new JArray { wrappedList };

            var result = new JObject();
            result.Add("projects", projectsArray);
            return result;
        }

        /// <summary>
        /// Copies subtask, name and id, then pages through this issue type's fields and keys each
        /// field by its fieldId.
        /// </summary>
        private JObject ExtractIssueType(JToken issueType)
        {
            var issueTypeId = issueType["id"].Value<string>();

            var result = new JObject
            {
                {"subtask", issueType["subtask"]},
                {"name", issueType["name"]},
                {"id", new JValue(issueTypeId)}
            };

            //fields
            var fieldsResult = new JObject();

            var finished = false;

            for (var page = 0;
                page < Math.Ceiling((double)MAX_NUMBER_OF_FIELD_TYPES_TO_FETCH_FROM_JIRA / MAX_PAGE_SIZE_FOR_FIELDS) &&
                finished == false;
                page++)
            {
                var jToken =
                    jsonServiceWrapper.GetJson(
                        $"{endpoint}/{issueTypeId}?maxResults={MAX_PAGE_SIZE_FOR_FIELDS}&startAt={page * MAX_PAGE_SIZE_FOR_FIELDS}",
                        authentication);
                Log.Debug($"Got {page + 1} page of field types");

                var total = jToken["total"].Value<int>();

                // Same end test as for issue types, with steps of 200: a total of 450 needs three
                // pages.
                finished = page * MAX_PAGE_SIZE_FOR_FIELDS + MAX_PAGE_SIZE_FOR_FIELDS >= total;


                if (jToken[FieldDefName()] == null || !jToken[FieldDefName()].HasValues)
                {
                    // Project ID or Project Key "???" not found or user not authorized.
                    continue;
                }

                foreach (var issueFieldVal in jToken[FieldDefName()].Children())
                {
                    // JObject.Add throws if the same fieldId appears twice across pages.
                    fieldsResult.Add(issueFieldVal["fieldId"].Value<string>(), issueFieldVal);
                }
            }




            result.Add("fields", fieldsResult);
            return result;
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(FetchRawJiraDataFromNewCreateMeta));
    }
}
