namespace GalriNor.App.Views;

/// <summary>
/// Texts and picker patterns of the RINEX converter dialog. The display texts are not in the
/// source, so each answers its own name; the patterns are the receiver file extensions their names
/// give.
/// </summary>
internal static class RinexConverterStrings
{
    public const string PickReceiverFilesTitle = nameof(PickReceiverFilesTitle);
    public const string ReceiverFilesFileTypeDisplayName = nameof(ReceiverFilesFileTypeDisplayName);
    public const string ChooseFolderTitle = nameof(ChooseFolderTitle);
    public const string FolderFileTypeDisplayName = nameof(FolderFileTypeDisplayName);
    public const string SelectThisFolderButtonText = nameof(SelectThisFolderButtonText);
    public const string OpenOutputFolderButtonText = nameof(OpenOutputFolderButtonText);
    public const string CloseButtonText = nameof(CloseButtonText);
    public const string CannotOpenDialogWithoutWindow = nameof(CannotOpenDialogWithoutWindow);

    /// <summary>
    /// This pattern matches every file, so this entry does not narrow the picker by receiver type.
    /// </summary>
    public const string AnySupportedReceiverPickerFileTypeFilterPattern = "*.*";
    public const string TrimbleT01PickerFileTypeFilterPattern = "*.T01";
    public const string TrimbleT02PickerFileTypeFilterPattern = "*.T02";
    public const string TrimbleT04PickerFileTypeFilterPattern = "*.T04";
    public const string TrimbleT0DPickerFileTypeFilterPattern = "*.T0D";
    public const string TrimbleT0EPickerFileTypeFilterPattern = "*.T0E";
    /// <summary>
    /// Json76 and Json96 share one extension, so the picker cannot tell them apart.
    /// </summary>
    public const string Json76PickerFileTypeFilterPattern = "*.json";
    public const string Json96PickerFileTypeFilterPattern = "*.json";
    /// <summary>
    /// All the Ubx variants and the Rtklib and Chc entries share *.ubx, so the extension alone does
    /// not distinguish them.
    /// </summary>
    public const string Ubx01PickerFileTypeFilterPattern = "*.ubx";
    public const string Ubx02PickerFileTypeFilterPattern = "*.ubx";
    public const string Ubx0APickerFileTypeFilterPattern = "*.ubx";
    public const string Ubx0BPickerFileTypeFilterPattern = "*.ubx";
    public const string Ubx10PickerFileTypeFilterPattern = "*.ubx";
    public const string RtklibStarterFileTypeFilterPattern = "*.ubx";
    public const string ChcUbxFileTypeFilterPattern = "*.ubx";
    public const string UbxFileNameFilterPattern = "*.ubx";
    public const string RtkLibFileNameFilterPattern = "*.ubx";
    public const string ChcUbxFileNameFilterPattern = "*.ubx";

    /// <summary>
    /// The file-name patterns repeat the filter patterns above, so change both together.
    /// </summary>
    public const string TrimbleT01PickerFileNamePattern = "*.T01";
    public const string TrimbleT02PickerFileNamePattern = "*.T02";
    public const string TrimbleT04PickerFileNamePattern = "*.T04";
    public const string TrimbleT0DPickerFileNamePattern = "*.T0D";
    public const string TrimbleT0EPickerFileNamePattern = "*.T0E";
    /// <summary>
    /// This pattern matches .ubx files only.
    /// </summary>
    public const string UbxOrJsonPickerFileNamePattern = "*.ubx";
}
