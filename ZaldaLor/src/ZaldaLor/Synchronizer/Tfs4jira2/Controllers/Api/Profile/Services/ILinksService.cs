/*
 * Declares applying API link mappings to a profile and clearing the profile's links.
 */
using Synchronizer.WebApi.Contracts;
using System.Collections.Generic;
using System.Net.Http;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Models.Tfs;
using ZaldaLor.Synchronizer.Services.Jira;
using ZaldaLor.Synchronizer.Services.Selectors;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Utils;
using Newtonsoft.Json;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Services
{
    public interface ILinksService
    {
    /// <summary>
    /// Accepts the whole read-only collection of link mappings in one call, with no cancellation
    /// token.
    /// </summary>
    void SetUpInProfile(SyncProfile syncProfile, 
      IReadOnlyCollection<LinksMapping> links);

    /// <summary>
    /// Clearing takes no mappings, only the profile whose links are removed.
    /// </summary>
    void Clear(SyncProfile syncProfile);
    }
}
