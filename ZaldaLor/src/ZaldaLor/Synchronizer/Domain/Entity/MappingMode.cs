namespace ZaldaLor.Synchronizer.Domain.Entity
{
    /// <summary>
    /// Values of FieldMapping.MappingMode (stored as int): 1 (a new mapping), 4, 5 and 8 copy the
    /// value through the casters; 2 maps through the value mappings and 3 through the user mappings.
    /// </summary>
    public static class MappingMode
    {
        public const int CUSTOM = FieldMapping.MAPPING_MODE_WITHOUT_CONVERSION;
        public const int TFS_TEXT_WHITELIST = 1;
        public const int VALUEMAPPER = 2;
        public const int USERMAPPER = 3;
        public const int TFS_TEXT_REGEX = 4;
        public const int TFS_TEXT_TRANSFORM = 5;

        // A type mapping whose values are mapped one by one, as JqlQuery checks the Jira side (FieldMappingMode.ValueMap).
        public const int Direct = VALUEMAPPER;
        // The two modes of a user field that JiraUserCaster handles: the identity converted (1) or the display name (5).
        public const int SourceMapping = FieldMapping.MAPPING_MODE_COPY_USER_DISPLAY_NAME;
        public const int ValueMapping = FieldMapping.MAPPING_MODE_CONVERT_TYPES;
        public const int MapValue = VALUEMAPPER;
        public const int MAP_VALUES = VALUEMAPPER;
        public const int USER_MAP = USERMAPPER;
    }
}
