using Localization;

namespace GalriNor.App;

/// <summary>
/// Texts and keys of the app that are not in StringTable. The text itself is not in the source:
/// each display entry answers its own name; keys and paths hold the values their readers compare.
/// </summary>
internal static class AppStrings
{
    /// <summary>Android's shared storage root, written without its leading slash.</summary>
    public const string AndroidRoot = "storage/emulated/0";

    /// <summary>
    /// This is read from StringTable on every access and is not held in a field.
    /// </summary>
    public static string Cancel => StringTable.Cancel();

    /// <summary>
    /// Each display entry answers its own name, so renaming a constant changes the text it stands
    /// for.
    /// </summary>
    public const string DrawingBrowserNoItems = nameof(DrawingBrowserNoItems);
    public const string DrawingBrowserVisibleEntries = nameof(DrawingBrowserVisibleEntries);
    public const string OpenScalcBrowseNotAvailable = nameof(OpenScalcBrowseNotAvailable);
    public const string DrawingBrowserDesktopPickerFailed = nameof(DrawingBrowserDesktopPickerFailed);
    public const string DrawingBrowserBrowseFailed = nameof(DrawingBrowserBrowseFailed);
    public const string DrawingInvalidFolder = nameof(DrawingInvalidFolder);
    public const string DrawingAlreadyTopLevel = nameof(DrawingAlreadyTopLevel);
    public const string BrandNewDialogNewFolder = nameof(BrandNewDialogNewFolder);
    public const string DrawingSelectedItemToDelete = nameof(DrawingSelectedItemToDelete);
    public const string DrawingFolderAlreadyGone = nameof(DrawingFolderAlreadyGone);
    public const string DrawingFileAlreadyGone = nameof(DrawingFileAlreadyGone);
    public const string DrawingCannotDeleteInstallFolder = nameof(DrawingCannotDeleteInstallFolder);
    public const string DrawingDeleteConfirmUnavailable = nameof(DrawingDeleteConfirmUnavailable);
    public const string DrawingBrowserDeleteFailed = nameof(DrawingBrowserDeleteFailed);
    public const string DrawingSelectedFolderOrFile = nameof(DrawingSelectedFolderOrFile);
    public const string NoTopLevelWindow = nameof(NoTopLevelWindow);
    /// <summary>
    /// Ok holds its own name, unlike Cancel above, which comes from StringTable.
    /// </summary>
    public const string Ok = nameof(Ok);

    /// <summary>Keys of the project metadata written and read for placed orthophotos.</summary>
    public static class Project
    {
        /// <summary>
        /// Each name is the key written into project metadata. Renaming a constant stops existing
        /// projects' values from being read.
        /// </summary>
        public const string OrthoAutoZoom = nameof(OrthoAutoZoom);
        public const string OrthoCaptureDate = nameof(OrthoCaptureDate);
        public const string OrthoCoordinateSystem = nameof(OrthoCoordinateSystem);
        public const string OrthoDatumDisplayName = nameof(OrthoDatumDisplayName);
        public const string OrthoDatumKey = nameof(OrthoDatumKey);
        public const string OrthoEpsgCode = nameof(OrthoEpsgCode);
        /// <summary>
        /// Grid and insertion coordinates are separate pairs of keys. A reader must pick the pair
        /// the writer used.
        /// </summary>
        public const string OrthoGridEasting = nameof(OrthoGridEasting);
        public const string OrthoGridNorthing = nameof(OrthoGridNorthing);
        public const string OrthoHasValidCoordinates = nameof(OrthoHasValidCoordinates);
        /// <summary>
        /// Size is kept in metres, in pixels and as vector components under separate keys. Nothing
        /// here keeps them consistent with each other.
        /// </summary>
        public const string OrthoHeightMeters = nameof(OrthoHeightMeters);
        public const string OrthoHeightPixels = nameof(OrthoHeightPixels);
        public const string OrthoHeightVectorX = nameof(OrthoHeightVectorX);
        public const string OrthoHeightVectorY = nameof(OrthoHeightVectorY);
        public const string OrthoInsertionEasting = nameof(OrthoInsertionEasting);
        public const string OrthoInsertionNorthing = nameof(OrthoInsertionNorthing);
        /// <summary>
        /// Metadata, override and Prs latitude and longitude are three separate pairs. A value
        /// written under one pair is not seen by a read of another.
        /// </summary>
        public const string OrthoMetadataLatitude = nameof(OrthoMetadataLatitude);
        public const string OrthoMetadataLongitude = nameof(OrthoMetadataLongitude);
        public const string OrthoNorthRotation = nameof(OrthoNorthRotation);
        public const string OrthoOffsetX = nameof(OrthoOffsetX);
        public const string OrthoOffsetY = nameof(OrthoOffsetY);
        public const string OrthoOverrideLatitude = nameof(OrthoOverrideLatitude);
        public const string OrthoOverrideLongitude = nameof(OrthoOverrideLongitude);
        public const string OrthoPixelSizeMeters = nameof(OrthoPixelSizeMeters);
        public const string OrthoPreparedAt = nameof(OrthoPreparedAt);
        public const string OrthoProjectionName = nameof(OrthoProjectionName);
        public const string OrthoPrsLatitude = nameof(OrthoPrsLatitude);
        public const string OrthoPrsLongitude = nameof(OrthoPrsLongitude);
        public const string OrthoSourceFileName = nameof(OrthoSourceFileName);
        public const string OrthoSourcePath = nameof(OrthoSourcePath);
        public const string OrthoStatus = nameof(OrthoStatus);
        public const string OrthoTargetLayer = nameof(OrthoTargetLayer);
        public const string OrthoTransparency = nameof(OrthoTransparency);
        public const string OrthoUseMetadata = nameof(OrthoUseMetadata);
        public const string OrthoWidthMeters = nameof(OrthoWidthMeters);
        public const string OrthoWidthPixels = nameof(OrthoWidthPixels);
        public const string OrthoWidthVectorX = nameof(OrthoWidthVectorX);
        public const string OrthoWidthVectorY = nameof(OrthoWidthVectorY);
    }
}
