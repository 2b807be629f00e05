/*
 * Declares creation of raw Jira data fetchers. One is a plain fetcher for an endpoint and
 * authentication, and the other is a create metadata fetcher that also takes a JSON service
 * wrapper and a cloud flag.
 */
using System;
using RestSharp;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Services.Selectors.Meta;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;

namespace ZaldaLor.Synchronizer.Services.Selectors.RawData
{
    public interface IFetchRawJiraDataFactory
    {
        IFetchRawJiraData CreateFetchRawJiraData(Uri endpoint, IAuthentication authentication);

        IFetchRawJiraData CreateRawJiraFromNewCreateMeta(Uri endpoint,
            IAuthentication authentication, IJsonServiceWrapper jsonServiceProvider, bool jiraCloud);
    }
}
