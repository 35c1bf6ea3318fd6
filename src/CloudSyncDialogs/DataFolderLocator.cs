/*
 * Builds a per-user data folder path from the first non-blank folder among local application data,
 * roaming application data and Documents, falls back to the system temp path if none resolves, and
 * appends the fixed name from StringTable.aqg().
 */
using Localization;
using Platform;

namespace CloudSyncDialogs;

public sealed class DataFolderLocator : IPathProvider
{
    public string GetPath()
    {
        string? root = GetFirstAvailableFolder(
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolder.MyDocuments);
        if (string.IsNullOrWhiteSpace(root))
        {
            root = Path.GetTempPath();
        }

        return Path.Combine(root, StringTable.aqg());
    }

    private static string? GetFirstAvailableFolder(params Environment.SpecialFolder[] folders)
    {
        foreach (var folder in folders)
        {
            string path = Environment.GetFolderPath(folder);
            if (!string.IsNullOrWhiteSpace(path))
            {
                return path;
            }
        }

        return null;
    }
}
