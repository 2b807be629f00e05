/*
 * Holds a field id and its JQL clause names. The parameterless constructor and the setters let
 * System.Text.Json fill it from the field endpoint response.
 */
namespace ZaldaLor.Synchronizer.Services.Selectors.Meta
{
    public class JqlFieldClause
    {
        public JqlFieldClause()
        {
            
        }
        
        public JqlFieldClause(string id, string[] clauseNames)
        {
            Id = id;
            ClauseNames = clauseNames;
        }
        
        public JqlFieldClause(string id, string clauseName)
        {
            Id = id;
            ClauseNames = new string[]{clauseName};
        }
        public string Id { get; set; }
        public string[] ClauseNames { get; set; }
    }
}
