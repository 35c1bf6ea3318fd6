using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using CloudSyncDialogs;
using Platform;

namespace Subdivision;

/// <summary>
/// The surveyor names the user has entered, kept as a JSON list in the app data folder. A missing
/// or unreadable file reads as an empty list.
/// </summary>
public sealed class SurveyorCatalogStore
{
    private const string FileName = "surveyors.json";

    private readonly IPathProvider _pathProvider;

    /// <summary>
    /// Null uses the app data folder.
    /// </summary>
    public SurveyorCatalogStore(IPathProvider? pathProvider)
    {
        _pathProvider = pathProvider ?? new DataFolderLocator();
    }

    private string FilePath => Path.Combine(_pathProvider.GetPath(), FileName);

    public IReadOnlyList<string> LoadSurveyorNames()
    {
        try
        {
            if (!File.Exists(FilePath))
                return Array.Empty<string>();
            var names = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath));
            return names?.Where(name => !string.IsNullOrWhiteSpace(name)).ToList() ?? (IReadOnlyList<string>)Array.Empty<string>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Blank names are dropped and repeats (ignoring case) kept once, in the given order.
    /// </summary>
    public void SaveSurveyorNames(IEnumerable<string> names)
    {
        var list = names
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(list));
    }
}
