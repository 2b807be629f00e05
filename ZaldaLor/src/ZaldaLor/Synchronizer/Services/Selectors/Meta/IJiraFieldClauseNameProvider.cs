/*
 * Declares asynchronous retrieval of JQL field clauses from a Jira instance, given its base
 * address and authentication.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common.Http;

namespace ZaldaLor.Synchronizer.Services.Selectors.Meta
{
    /// <summary>
    /// Provides Jira clause names and their operators.
    /// </summary>
    public interface IJiraFieldClauseNameProvider
    {
        /// <summary>
        /// The caller passes connection details directly rather than a profile, and gets back a
        /// read-only collection.
        /// </summary>
        Task<IReadOnlyCollection<JqlFieldClause>> GetJqlFieldClauses(Uri jiraBaseUri, IAuthentication authentication);
    }
}
