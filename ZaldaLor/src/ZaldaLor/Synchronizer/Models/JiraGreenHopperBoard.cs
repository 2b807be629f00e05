/*
 * A mutable value type for a board, holding an id, a name and a sprint-support flag.
 */
namespace ZaldaLor.Synchronizer.Models
{
    public struct JiraGreenHopperBoard
    {
        public int Id;
        public bool IsSprintSupportEnabled;
        public string Name;
    }
}
