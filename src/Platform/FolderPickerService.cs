using CloudSyncDialogs;

namespace Platform;

/// <summary>
/// Holds the folder picker used by shared code.
///
/// Assigning null restores the stub picker.
/// </summary>
public static class FolderPickerService
{
    private static IFolderPicker current = new StubFolderPicker();

    public static IFolderPicker Current
    {
        get => current;
        // Null is replaced by a fresh stub so Current is never null.
        set => current = value ?? new StubFolderPicker();
    }
}
