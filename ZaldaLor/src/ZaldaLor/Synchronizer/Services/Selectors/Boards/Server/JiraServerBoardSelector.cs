/*
 * Reads boards from a single unpaged response whose "views" array lists the boards, and passes it
 * through the shared sprint-support filter in JiraBoardSelector. A response without "views", or a
 * failure before the query is returned, is logged as a warning. In that case an empty sequence is
 * returned instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Services.Selectors.RawData;

namespace ZaldaLor.Synchronizer.Services.Selectors.Boards.Server
{
    /// <summary>
    /// Selects Jira boards
    /// </summary>
    public class JiraServerBoardSelector : JiraBoardSelector
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraServerBoardSelector));

        public JiraServerBoardSelector(IFetchRawJiraData fetchRawJiraData)
            : base(fetchRawJiraData)
        {
        }

        /// <summary>
        /// Extracts boards from the raw select issue meta
        /// </summary>
        /// <param name="rawData">Raw meta</param>
        /// <returns>Boards</returns>
        protected override IEnumerable<JiraGreenHopperBoard> ExtractFromRawData(JContainer rawData)
        {
            try
            {
                if (rawData?["views"] == null)
                {
                    throw new InvalidDataException("Getting boards from Jira ended with an empty result");
                }

                JToken boards = rawData["views"];

                // The filtered query is returned without being enumerated, so its JSON is read
                // only when the caller iterates it.
                return SelectBoardsWithSprintSupport(boards);
            }
            catch (Exception exception)
            {
                Log.Warn("Could not get boards: " + exception.Message);
            }

            return Enumerable.Empty<JiraGreenHopperBoard>();
        }
    }
}
