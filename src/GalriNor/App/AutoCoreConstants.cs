namespace GalriNor.App;

/// <summary>
/// Folder names and picker patterns of the import dialogs.
/// </summary>
internal static class AutoCoreConstants
{
    /// <summary>Folder under the app data folder where OCR images are copied before reading.</summary>
    public const string ImportOcrTempRootFolderName = "ImportOcr";

    /// <summary>Subfolder of the OCR temp folder for images dropped on the dialog.</summary>
    public const string ImportOcrDragImageSubfolder = "DragImages";

    public const string StakePointCsvPickerPattern = "*.csv";
}
