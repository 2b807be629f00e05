/*
 * The export shape of one value pairing between Jira and TFS, with a default flag.
 */
namespace ZaldaLor.Synchronizer.Models.Export
{
    public interface IValueMappingExport
    {
        string JiraValue { get; }
        string TfsValue { get; }
        bool IsDefault { get; }
    }
}
