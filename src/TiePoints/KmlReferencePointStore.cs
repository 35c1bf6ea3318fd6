using System.Text.Json.Serialization;
using Alignment;
using GalriNor.App.Services.Survey.Kml;

namespace TiePoints;

/// <summary>
/// Loads, saves, and safely deletes shared KML reference points from storage.
/// </summary>
public sealed class KmlReferencePointStore
{
    /// <summary>
    /// File holding the named reference points shared between exports.
    /// </summary>
    private const string FileName = "KmlRef.json";
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    private readonly SupportFileLocator _storage;

    /// <summary>
    /// Initializes a store that uses the shared storage location.
    /// </summary>
    public KmlReferencePointStore()
        : this(SupportFileLocator.Shared)
    {
    }

    /// <summary>
    /// Initializes a store with a caller-supplied storage location service.
    /// </summary>
    public KmlReferencePointStore(SupportFileLocator storage)
    {
        _storage = storage;
    }

    /// <summary>
    /// Reads all valid reference points from storage and returns an empty list when storage is absent.
    /// </summary>
    public IReadOnlyList<KmlReferencePointRecord> LoadReferencePoints()
    {
        try
        {
            return ReadReferencePoints();
        }
        catch
        {
            // Missing, unreadable or malformed storage all give an empty list, so callers never
            // see a read error.
            return Array.Empty<KmlReferencePointRecord>();
        }
    }

    private List<KmlReferencePointRecord> ReadReferencePoints()
    {
        // Reading may fall back to another location, while writing always targets the local
        // file, so the first save copies fallback points into the local file.
        var path = _storage.ResolveWithFallback(FileName, false);
        if (!File.Exists(path))
        {
            return new();
        }

        var document = System.Text.Json.JsonSerializer.Deserialize<ReferencePointFile>(File.ReadAllText(path), JsonOptions);
        // Records without a name are dropped on load and so disappear at the next write.
        return document?.KmlReferencePoint?.Where(record => !string.IsNullOrWhiteSpace(record.ReferenceName)).ToList() ?? new();
    }

    /// <summary>
    /// Adds a new reference point when its name is non-empty and does not conflict with an existing name.
    /// </summary>
    public KmlReferencePointSaveResult AddReferencePoint(KmlReferencePointRecord record)
    {
        if (string.IsNullOrWhiteSpace(record.ReferenceName))
        {
            return KmlReferencePointSaveResult.Fail("Enter a reference point name before saving.");
        }

        List<KmlReferencePointRecord> records;
        try
        {
            records = ReadReferencePoints();
        }
        catch
        {
            return KmlReferencePointSaveResult.Fail("Saved reference points could not be read. Try again.");
        }

        // Names compare trimmed and case-insensitively, so "Ref1 " conflicts with an existing
        // "ref1".
        if (records.Any(existing => existing.ReferenceName.Equals(record.ReferenceName.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            return KmlReferencePointSaveResult.Fail("That reference point name already exists. Use a different name.");
        }

        // A copy is stored so later edits to the caller's record do not change the saved list.
        var copy = record with { ReferenceName = record.ReferenceName.Trim() };
        records.Add(copy);
        Write(records);
        return KmlReferencePointSaveResult.Ok("Reference point saved.");
    }

    /// <summary>
    /// Removes exactly the named record or reports failure without changing storage.
    /// </summary>
    public KmlReferencePointSaveResult RemoveReferencePoint(string referenceName)
    {
        if (string.IsNullOrWhiteSpace(referenceName))
        {
            return KmlReferencePointSaveResult.Fail("Enter the reference point name to delete.");
        }

        var records = LoadReferencePoints().ToList();
        // The given name is not trimmed, so a name with extra spaces matches nothing and nothing
        // is removed.
        var removed = records.RemoveAll(record => record.ReferenceName.Equals(referenceName, StringComparison.OrdinalIgnoreCase));
        if (removed == 0)
        {
            return KmlReferencePointSaveResult.Fail("The named reference point does not exist.");
        }

        Write(records);
        return KmlReferencePointSaveResult.Ok("Reference point deleted.");
    }

    private void Write(IReadOnlyList<KmlReferencePointRecord> records)
    {
        // The whole list is rewritten in full on every add or remove.
        var path = _storage.ResolveLocalFile(FileName, false);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var document = new ReferencePointFile { KmlReferencePoint = records.ToList() };
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(document, JsonOptions));
    }

    private sealed class ReferencePointFile
    {
        [JsonPropertyName("KmlReferencePoint")]
        public List<KmlReferencePointRecord>? KmlReferencePoint { get; set; }
    }
}
