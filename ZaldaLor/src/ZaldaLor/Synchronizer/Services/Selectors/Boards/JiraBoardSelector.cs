/*
 * Holds the board filtering shared by the cloud and server board selectors. Each subclass finds
 * the boards array in its own response shape and passes it to SelectBoardsWithSprintSupport. That
 * method keeps only sprint-capable boards and maps each one to a board model with its id and name.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Services.Selectors.RawData;

namespace ZaldaLor.Synchronizer.Services.Selectors.Boards
{
    /// <summary>
    /// Selects Jira boards
    /// </summary>
    public abstract class JiraBoardSelector : Selector<IEnumerable<JiraGreenHopperBoard>>
    {
        protected JiraBoardSelector(IFetchRawJiraData fetchRawJiraData)
            : base(fetchRawJiraData)
        {
        }

        /// <summary>
        /// Extracts boards that have sprints enabled from Jira endpoint result
        /// </summary>
        /// <param name="boards">Boards array from Jira endpoint result</param>
        protected IEnumerable<JiraGreenHopperBoard> SelectBoardsWithSprintSupport(JToken boards)
        {
            // The query is lazy, so the JSON is read only when the caller enumerates it. Every
            // kept board is marked IsSprintSupportEnabled because it has already passed the
            // filter.
            return boards
                .Where(IsSprintSupportEnabled)
                .Select(boardJToken => new JiraGreenHopperBoard
                {
                    Id = boardJToken["id"].Value<int>(),
                    Name = boardJToken["name"].Value<string>(),
                    IsSprintSupportEnabled = true
                });
        }

        private static bool IsSprintSupportEnabled(JToken boardJToken)
        {
            bool isSprintSupportEnabled = false;

            if (boardJToken["sprintSupportEnabled"] != null)
            {
                isSprintSupportEnabled = boardJToken["sprintSupportEnabled"].Value<bool>();
            }

            // A "type" field overrides "sprintSupportEnabled". A board with the flag true and type
            // "kanban" gives false, while type "scrum" or "simple" gives true whatever the flag
            // says.
            if (boardJToken["type"] != null)
            {
                isSprintSupportEnabled = boardJToken["type"].Value<string>().Equals("scrum") || boardJToken["type"].Value<string>().Equals("simple");
            }

            return isSprintSupportEnabled;
        }
    }
}
