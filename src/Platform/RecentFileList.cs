/*
 * Keeps the most-recently-used list of drawing paths inside AppSettings and persists it through
 * SettingsStore. Every read goes through GetFiles, which turns stored entries into full paths and
 * drops blank, unresolvable, non-native and duplicate ones. It keeps at most ten entries and
 * writes the cleaned list back only when it changed. Adding moves a path to the front, while
 * removing and clearing save at once. Path equality ignores case on Windows only.
 */
using CloudSync2;
using Localization;
using GalriNor.App.Models;

namespace Platform;

public sealed class RecentFileList
{
    public const int MaxRecentFiles = 10;

    private static readonly StringComparer PathComparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    private readonly SettingsStore _settingsService;
    private readonly AppSettings _settings;

    public RecentFileList(SettingsStore settingsService, AppSettings settings)
    {
        _settingsService = settingsService;
        _settings = settings;
    }

    /// <summary>
    /// Not cached: each access re-normalizes the stored list and may save it.
    /// </summary>
    public IReadOnlyList<string> Files => ListRecentFiles();

    public IReadOnlyList<string> ListRecentFiles()
    {
        return GetFiles(persistNormalization: true);
    }

    public void AddRecentFile(string? path)
    {
        if (!TryNormalize(path, out var normalized))
        {
            return;
        }

        _settings.RecentFiles ??= new List<string>();
        // Removing equal entries before inserting at index 0 moves a reopened file to the top
        // instead of duplicating it; [B, A] plus A gives [A, B].
        _settings.RecentFiles.RemoveAll(existing => PathsEqual(existing, normalized));
        _settings.RecentFiles.Insert(0, normalized);
        // Trims the list to MaxRecentFiles without saving, so the Save below writes the result
        // once.
        GetFiles(persistNormalization: false);
        _settingsService.Save(_settings);
    }

    public void RemoveRecentFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Unlike AddRecentFile, the path is not checked for the native extension here; PathsEqual
        // still matches entries by their full path.
        _settings.RecentFiles?.RemoveAll(existing => PathsEqual(existing, path));
        _settingsService.Save(_settings);
    }

    public void ClearRecentFiles()
    {
        _settings.RecentFiles?.Clear();
        _settingsService.Save(_settings);
    }

    private IReadOnlyList<string> GetFiles(bool persistNormalization)
    {
        var normalizedFiles = new List<string>();

        if (_settings.RecentFiles is null)
        {
            AppLogger.WriteLog(StringTable.bir());
            _settings.RecentFiles = new List<string>();
        }

        foreach (var path in _settings.RecentFiles)
        {
            if (!TryNormalize(path, out var normalized))
            {
                continue;
            }

            if (normalizedFiles.Any(existing => PathsEqual(existing, normalized)))
            {
                continue;
            }

            normalizedFiles.Add(normalized);
            // Valid unique entries past the tenth are dropped, so twelve such paths become ten.
            if (normalizedFiles.Count == MaxRecentFiles)
            {
                break;
            }
        }

        // PathsEqual normalizes both sides, so an entry stored in relative form that resolves to
        // the same full path is not by itself a reason to save.
        bool needsSave = _settings.RecentFiles.Count != normalizedFiles.Count
            || _settings.RecentFiles.Zip(normalizedFiles).Any(pair => !PathsEqual(pair.First, pair.Second));
        if (needsSave)
        {
            _settings.RecentFiles = normalizedFiles;
            if (persistNormalization)
            {
                _settingsService.Save(_settings);
            }
        }

        return _settings.RecentFiles;
    }

    private static bool PathsEqual(string? left, string? right)
    {
        if (!TryNormalizeRawPath(left, out var normalizedLeft) || !TryNormalizeRawPath(right, out var normalizedRight))
        {
            // If either side cannot be resolved, the raw strings are compared ignoring case on
            // every platform.
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        return PathComparer.Equals(normalizedLeft, normalizedRight);
    }

    private static bool TryNormalize(string? path, out string normalized)
    {
        if (!TryNormalizeRawPath(path, out normalized))
        {
            return false;
        }

        // A path that resolves but lacks the native extension is rejected, so AddRecentFile
        // ignores it and GetFiles drops it.
        return IsNativeDrawingPath(normalized);
    }

    /// <summary>
    /// A native drawing is a path that naming it with the native extension, as the save does,
    /// leaves unchanged (ignoring case).
    /// </summary>
    internal static bool IsNativeDrawingPath(string path) =>
        Path.ChangeExtension(path, StringTable.bdS()).Equals(path, StringComparison.OrdinalIgnoreCase);

    private static bool TryNormalizeRawPath(string? path, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            // Any exception from resolving the path, such as a malformed string, makes it count as
            // unusable.
            normalized = Path.GetFullPath(path);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
