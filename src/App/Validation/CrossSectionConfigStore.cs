/*
 * Reads and writes the cross-section settings as an indented JSON support file. Load never throws:
 * a missing file, a null deserialization result or any exception gives a default
 * CrossSectionConfig. Save lets IO errors propagate, creates the target directory when the path
 * has one, and returns the path it wrote.
 */
using System.Text.Json;
using Alignment;
using GalriNor.App.Models.Survey;

namespace App.Validation;

public sealed class CrossSectionConfigStore
{
    public const string ConfigFileName = "xsecset.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    public CrossSectionConfig Load()
    {
        try
        {
            // Load resolves the path with ResolveWithFallback while Save uses ResolveLocalFile, so
            // the file read and the file written can differ.
            var path = SupportFileLocator.Shared.ResolveWithFallback(ConfigFileName, false);
            if (!File.Exists(path))
            {
                return new CrossSectionConfig();
            }

            return JsonSerializer.Deserialize<CrossSectionConfig>(File.ReadAllText(path), JsonOptions)
                ?? new CrossSectionConfig();
        }
        catch
        {
            return new CrossSectionConfig();
        }
    }

    public string Save(CrossSectionConfig config)
    {
        var path = SupportFileLocator.Shared.ResolveLocalFile(ConfigFileName, false);
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(path, JsonSerializer.Serialize(config, JsonOptions));
        return path;
    }
}
