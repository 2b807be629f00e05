/*
 * Read-only view of a stored FieldMapping, with the mapping direction and mode carried as raw
 * ints.
 */
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.FieldMappings
{
    public class FieldMappingResponse
    {
        public readonly string JiraField;
        public readonly string TfsField;
        public readonly int Id;
        public readonly bool Default;

        public readonly int Direction;
        public readonly int MappingMode;
        /// <summary>
        /// The constructor never sets this, so callers must fill it in through an object
        /// initializer.
        /// </summary>
        public bool NeedsAttention;

        public FieldMappingResponse(FieldMapping fieldMapping)
        {
            JiraField = fieldMapping.JiraField;
            TfsField = fieldMapping.TfsField;
            Id = fieldMapping.Id;
            Default = fieldMapping.IsDefault;
            Direction = fieldMapping.MappingDirection;
            MappingMode = fieldMapping.MappingMode;
        }
    }
}
