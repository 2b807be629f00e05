/*
 * Gives sprint selectors their shared parts. Each selector is tied to one board. Select turns
 * fetch failures into an exception naming that board. A shared helper converts a sprints array
 * into sprint models tagged with the board's name. Subclasses only locate the array in their own
 * response shape.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Services.Selectors.RawData;

namespace ZaldaLor.Synchronizer.Services.Selectors.Sprints
{
    public class JiraSprintSelectorException : Exception
    {
        public JiraGreenHopperBoard Board { get; }

        public JiraSprintSelectorException()
        { }

        public JiraSprintSelectorException(string message)
            : base(message)
        { }

        public JiraSprintSelectorException(string message, Exception innerException)
            : base(message, innerException)
        { }

        /// <summary>
        /// Builds the message from the board's id and name, so board 7 named Team gives "Failed to
        /// select sprint for board with id 7 and name Team". It also keeps the board for handlers.
        /// </summary>
        public JiraSprintSelectorException(JiraGreenHopperBoard board, Exception innerException)
            : base(GetMessage(board), innerException)
        {
            Board = board;
        }

        private static string GetMessage(JiraGreenHopperBoard board)
        {
            return $"Failed to select sprint for board with id {board.Id} and name {board.Name}";
        }
    }

    /// <summary>
    /// Selects Jira sprints
    /// </summary>
    public abstract class JiraSprintSelector : Selector<IEnumerable<JiraGreenHopperSprint>>
    {
        protected readonly JiraGreenHopperBoard Board;

        protected JiraSprintSelector(IFetchRawJiraData fetchRawJiraData, JiraGreenHopperBoard board)
            : base(fetchRawJiraData)
        {
            Board = board;
        }

        public override IEnumerable<JiraGreenHopperSprint> Select()
        {
            try
            {
                // Only FetchRawDataException is wrapped; other exceptions from fetching or parsing
                // pass through unchanged.
                return base.Select();
            }
            catch (FetchRawDataException exception)
            {
                throw new JiraSprintSelectorException(Board, exception);
            }
        }

        /// <summary>
        /// Exctracts sprints from Jira endpoint result
        /// </summary>
        /// <param name="sprintsJToken">Sprints Jira endpoint result. The JToken should be an array.</param>
        /// <returns>Sprints</returns>
        protected IEnumerable<JiraGreenHopperSprint> ExtractSprintsFromJToken(JToken sprintsJToken)
        {
            // This is an iterator, so sprints are built one by one as the caller enumerates, not
            // when the method is called.
            foreach (JToken sprintJToken in sprintsJToken)
            {
                JiraGreenHopperSprint sprint = JiraGreenHopperSprint.FromJToken(sprintJToken);
                sprint.BoardName = Board.Name;

                yield return sprint;
            }
        }
    }
}
