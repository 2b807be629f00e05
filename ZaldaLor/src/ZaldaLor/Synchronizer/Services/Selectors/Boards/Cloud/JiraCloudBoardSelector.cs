/*
 * Reads boards from paged agile board results and merges them into one list. Each child of the raw
 * data is one page. The page's "values" array goes through the shared sprint-support filter in
 * JiraBoardSelector. A page without "values", or any error while reading, stops the loop and logs
 * a warning. The boards gathered so far are returned, so this step never passes an exception to
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using log4net;
using Microsoft.VisualStudio.Services.Common;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Services.Selectors.RawData;

namespace ZaldaLor.Synchronizer.Services.Selectors.Boards.Cloud
{
    /// <summary>
    /// Selects Jira boards
    /// </summary>
    public class JiraCloudBoardSelector : JiraBoardSelector
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraCloudBoardSelector));

        public JiraCloudBoardSelector(IFetchRawJiraData fetchRawJiraData)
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
            ICollection<JiraGreenHopperBoard> jiraBoards = new Collection<JiraGreenHopperBoard>();
            try
            {
                // Pages are read in order, and boards from pages before a failing one stay in the
                // result.
                foreach (var boardsFromSinglePage in rawData.Children())
                {
                    if (boardsFromSinglePage?["values"] == null)
                    {
                        throw new InvalidDataException("Getting boards from Jira ended with an empty result");
                    }

                    JToken boards = boardsFromSinglePage["values"];
                    // AddRange enumerates the lazy filter query at once, so an error on a
                    // malformed board is raised here, inside the try.
                    jiraBoards.AddRange(SelectBoardsWithSprintSupport(boards));
                }
            }
            catch (Exception exception)
            {
                Log.Warn("Could not get boards: " + exception.Message);
            }

            return jiraBoards;
        }
    }
}
