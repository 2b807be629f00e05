/*
 * Reads a board's sprints from a single unpaged response whose "sprints" array is converted by the
 * shared code in JiraSprintSelector. A missing array, or a failure before the sequence is
 * returned, is logged with the board's name. In that case an empty sequence is returned instead of
 * an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Services.Selectors.RawData;

namespace ZaldaLor.Synchronizer.Services.Selectors.Sprints.Server
{
    /// <summary>
    /// Selects jira sprints
    /// </summary>
    public class JiraServerSprintSelector : JiraSprintSelector
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraServerSprintSelector));

        public JiraServerSprintSelector(IFetchRawJiraData fetchRawJiraData, JiraGreenHopperBoard board)
            : base(fetchRawJiraData, board)
        {
        }

        /// <summary>
        /// Extracts sprints from the raw select issue meta
        /// </summary>
        /// <param name="rawData">Raw meta</param>
        /// <returns>Sprints</returns>
        protected override IEnumerable<JiraGreenHopperSprint> ExtractFromRawData(JContainer rawData)
        {
            try
            {
                if (rawData?["sprints"] == null)
                {
                    throw new InvalidDataException("Getting sprints from Jira ended with an empty result");
                }

                JToken sprintsJToken = rawData["sprints"];

                // The returned sequence is an iterator that has not run yet, so sprints are built
                // only when the caller enumerates it.
                return ExtractSprintsFromJToken(sprintsJToken);
            }
            catch (Exception exception)
            {
                Log.Warn("Could not get sprints for board " + Board.Name + ": " + exception.Message);
            }

            return Enumerable.Empty<JiraGreenHopperSprint>();
        }
    }
}
