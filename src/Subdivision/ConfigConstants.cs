namespace Subdivision
{
    /// <summary>
    /// Keys, sections and formats of the survey metadata that SidecarStore reads and writes.
    /// </summary>
    public static class ConfigConstants
    {
        /// <summary>
        /// Most members here are consts whose value is their own name. Renaming one keeps matching
        /// stored data only if the string itself is left unchanged.
        /// </summary>
        public const string CustomDescriptionSuffix = "_Description";
        /// <summary>
        /// This is read from the string table on every access. It cannot be a const, so it cannot
        /// serve as an attribute argument, a case label or a default parameter value.
        /// </summary>
        public static string DefaultStationDescription => Localization.StringTable.mh();
        /// <summary>
        /// "O" is the .NET round-trip format: ISO 8601 with fractional seconds and the offset where
        /// the kind carries one. Invariant parsing of the same format reads it back exactly.
        /// </summary>
        public const string FileTimestampFormat = "O";
        public const string JsonPropertyAttributeTag = "JsonPropertyAttributeTag";
        public const string JsonPropertyDescription = "JsonPropertyDescription";
        public const string JsonPropertyMetadata = "JsonPropertyMetadata";
        public const string JsonPropertyValue = "JsonPropertyValue";
        /// <summary>
        /// Like the default station description, this comes from the string table at run time
        /// rather than being fixed at compile time.
        /// </summary>
        public static string SidecarApplicationName => Localization.StringTable.ZU();
        /// <summary>
        /// These punctuation strings are plain text. Changing any of them changes every key
        /// composed with them, and keys stored with the old text no longer match.
        /// </summary>
        public const string SidecarJsonKeyCollectionCloseBracket = "]";
        public const string SidecarJsonKeyCollectionOpenBracket = "[";
        public const string SidecarJsonKeyCompoundSeparator = ".";
        public const string SidecarJsonPropertyDictionary = "SidecarJsonPropertyDictionary";
        public const string SidecarJsonPropertyEntities = "SidecarJsonPropertyEntities";
        public const string SidecarJsonPropertyGrips = "SidecarJsonPropertyGrips";
        public const string SidecarJsonPropertyLoadedAt = "SidecarJsonPropertyLoadedAt";
        public const string SidecarJsonPropertyMetadataCount = "SidecarJsonPropertyMetadataCount";
        public const string SidecarJsonPropertyPath = "SidecarJsonPropertyPath";
        public const string SidecarKeyAttribute = "SidecarKeyAttribute";
        public const string SidecarKeyBuildingBlock = "SidecarKeyBuildingBlock";
        public const string SidecarKeyBuildLot = "SidecarKeyBuildLot";
        public const string SidecarKeyBuildMethod = "SidecarKeyBuildMethod";
        public const string SidecarKeyBuildStore = "SidecarKeyBuildStore";
        public const string SidecarKeyCategory1 = "SidecarKeyCategory1";
        public const string SidecarKeyCategory2 = "SidecarKeyCategory2";
        public const string SidecarKeyCodeTanah = "SidecarKeyCodeTanah";
        public const string SidecarKeyDescriptionAlias = "SidecarKeyDescriptionAlias";
        public const string SidecarKeyHgtAnt = "SidecarKeyHgtAnt";
        public const string SidecarKeyHgtTanah = "SidecarKeyHgtTanah";
        public const string SidecarKeyHgtTapak = "SidecarKeyHgtTapak";
        public const string SidecarKeyMonument = "SidecarKeyMonument";
        public const string SidecarKeyMonumentType = "SidecarKeyMonumentType";
        public const string SidecarKeyOtherIdent = "SidecarKeyOtherIdent";
        public const string SidecarKeySpecialCoordinate = "SidecarKeySpecialCoordinate";
        public const string SidecarKeySpecialCoordinateZero = "SidecarKeySpecialCoordinateZero";
        public const string SidecarKeySpecialDescription = "SidecarKeySpecialDescription";
        public const string SidecarKeySpecialDiameter = "SidecarKeySpecialDiameter";
        public const string SidecarKeySpecialZero = "SidecarKeySpecialZero";
        public const string SidecarKeyStationCategory = "SidecarKeyStationCategory";
        /// <summary>
        /// This is the one key here whose value comes from the string table rather than equalling
        /// its name, so it is not a compile-time constant.
        /// </summary>
        public static string SidecarKeyStationDescription => Localization.StringTable.cp();
        public const string SidecarKeyStationDescriptionKetentuan = "SidecarKeyStationDescriptionKetentuan";
        public const string SidecarKeyStationIdentity = "SidecarKeyStationIdentity";
        public const string SidecarKeyStationLabel = "SidecarKeyStationLabel";
        public const string SidecarKeyStationTitle = "SidecarKeyStationTitle";
        public const string SidecarKeyType = "SidecarKeyType";
        public const string SidecarKeyUnitNumber = "SidecarKeyUnitNumber";
        public const string SidecarKeyUnitType = "SidecarKeyUnitType";
        public const string SidecarKeyUtilityInvert = "SidecarKeyUtilityInvert";
        public const string SidecarKeyUtilityMethod = "SidecarKeyUtilityMethod";
        public const string SidecarKeyUtilityPipeSize = "SidecarKeyUtilityPipeSize";
        public const string SidecarKeyUtilityStreet = "SidecarKeyUtilityStreet";
        public const string SidecarResultantListCustomAttributesSecondary = "SidecarResultantListCustomAttributesSecondary";
        public const string SidecarResultantListResultantList = "SidecarResultantListResultantList";
        public const string SidecarResultantListSidecarSource = "SidecarResultantListSidecarSource";
        public const string SidecarSectionStationDescription = "SidecarSectionStationDescription";
    }
}
