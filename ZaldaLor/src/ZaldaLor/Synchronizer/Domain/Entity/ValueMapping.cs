/*
 * Pairs one Jira value with one TFS value for a field mapping, with a flag that marks the pair as
 * a default.
 */
using System.ComponentModel.DataAnnotations;
using ZaldaLor.Synchronizer.Models.Export;

namespace ZaldaLor.Synchronizer.Domain.Entity
{
    [ExportAs(typeof(IValueMappingExport))]
    public class ValueMapping : IValueMappingExport
    {
        public int Id { get; set; }
        public string JiraValue { get; set; }
        public string TfsValue { get; set; }
        public bool IsDefault { get; set; }

        public ValueMapping()
        {
        }

        /// <summary>
        /// Copies both values and the flag under a caller-chosen Id; that must be non-null.
        /// </summary>
        public ValueMapping(int id, ValueMapping that)
        {
            Id = id;
            JiraValue = that.JiraValue;
            TfsValue = that.TfsValue;
            IsDefault = that.IsDefault;
        }
    }
}
