/*
 * Declares Jira sprint operations for a SyncProfile. These cover listing sprints, moving an issue
 * to a sprint given as a string qualified by a JiraSprintFieldValue.Type, and two cache-clearing
 * methods that mirror IJiraService.
 */
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Models;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Services
{
    public interface IJiraSprintService
    {
        IEnumerable<JiraGreenHopperSprint> GetAllJiraSprints(SyncProfile syncProfile);
        void MoveIssueToSprint(SyncProfile syncProfile, string issueKey, string sprint, JiraSprintFieldValue.Type sprintValueType);
        void ClearCacheIfUsedOnlyBy(SyncProfile syncProfile);
        void ForceCacheClear(SyncProfile syncProfile);
    }
}
