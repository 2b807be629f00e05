namespace ZaldaLor.Synchronizer.Domain.Entity
{
    /// <summary>
    /// The FieldMapping.MappingMode values under the names the API controllers and queries use.
    /// </summary>
    public static class FieldMappingMode
    {
        public const int Value = MappingMode.VALUEMAPPER;
        public const int ValueMap = MappingMode.VALUEMAPPER;
        public const int User = MappingMode.USERMAPPER;

        /// <summary>
        /// Sprint fields: to TFS the sprint is written by id instead of by name.
        /// </summary>
        public const int MAPPING_BY_ID = MappingMode.TFS_TEXT_REGEX;
    }
}
