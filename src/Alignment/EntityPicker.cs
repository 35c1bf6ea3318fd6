using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using GalriNor.App.Models.Survey;

namespace Alignment;

/// <summary>
/// Keeps the last confirmed DAR signatory record in a user data file, so the next edit in any
/// drawing opens pre-filled with it. A missing or unreadable file gives an empty record.
/// </summary>
public sealed class EntityPicker
{
    private const string FileName = "dar_signatory.json";

    private readonly string? filePathOverride;

    public EntityPicker(string? filePath = null)
    {
        filePathOverride = string.IsNullOrWhiteSpace(filePath) ? null : filePath;
    }

    public string JsonFilePath => filePathOverride ?? SupportFileLocator.Shared.CreateUserDataPath(FileName);

    /// <summary>Reads the remembered record.</summary>
    public DarSignatoryRecord LoadRecord()
    {
        try
        {
            string path = JsonFilePath;
            if (!File.Exists(path))
            {
                return new DarSignatoryRecord();
            }

            Dictionary<string, string?>? values = JsonSerializer.Deserialize<Dictionary<string, string?>>(File.ReadAllText(path));
            return values == null
                ? new DarSignatoryRecord()
                : DarSignatoryRecord.FromDictionary(new Dictionary<string, string?>(values, StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new DarSignatoryRecord();
        }
    }

    /// <summary>Remembers <paramref name="record"/> for the next edit.</summary>
    public void SaveRecord(DarSignatoryRecord record)
    {
        try
        {
            string path = JsonFilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? AppContext.BaseDirectory);
            File.WriteAllText(path, JsonSerializer.Serialize(record.ToDictionary(), new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The record is already in the drawing; failing to remember it only loses the
            // pre-fill for the next edit.
        }
    }
}
