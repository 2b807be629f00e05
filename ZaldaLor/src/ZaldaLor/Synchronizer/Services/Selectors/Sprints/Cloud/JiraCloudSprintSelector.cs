/*
 * Reads a board's sprints from paged agile sprint results and gathers all pages into one
 * collection. Each child of the raw data is one page. The page's "values" array is turned into
 * sprints tagged with the board's name.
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

namespace ZaldaLor.Synchronizer.Services.Selectors.Sprints.Cloud
{
    public class JiraCloudSprintSelector: JiraSprintSelector
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraCloudSprintSelector));

        public JiraCloudSprintSelector(IFetchRawJiraData fetchRawJiraData, JiraGreenHopperBoard board)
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
            ICollection<JiraGreenHopperSprint> jiraSprints = new Collection<JiraGreenHopperSprint>();
            try
            {
                // Pages are read in order. If one lacks "values" or a sprint cannot be built, the
                // loop stops and the warning names the board. Sprints from earlier pages are still
                // returned.
                foreach (var sprintsFromSinglePage in rawData.Children())
                {
                    if (sprintsFromSinglePage?["values"] == null)
                    {
                        throw new InvalidDataException("Getting sprints from Jira ended with an empty result");
                    }

                    JToken sprintsJToken = sprintsFromSinglePage["values"];
                    // AddRange enumerates the lazy iterator here, inside the try, so errors while
                    // building a sprint are caught below.
                    jiraSprints.AddRange(ExtractSprintsFromJToken(sprintsJToken));
                }
            }
            catch (Exception exception)
            {
                Log.Warn("Could not get sprints for board " + Board.Name + ": " + exception.Message);
            }

            return jiraSprints;
        }
    }
}
