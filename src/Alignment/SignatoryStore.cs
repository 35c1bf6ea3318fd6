using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CloudSyncDialogs;
using Subdivision;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Resources;

namespace Alignment;

public sealed class SignatoryStore
{
    private const string FileName = "sign.json";
    public const string ApproveSigSection = "ApproveSig";

    private static readonly string[] RoleFieldNames =
    {
        ApprovingSignatoryFieldNames.DoneBy,
        ApprovingSignatoryFieldNames.Checked,
        ApprovingSignatoryFieldNames.Approved1,
        ApprovingSignatoryFieldNames.NameApp1,
        ApprovingSignatoryFieldNames.PosApp1,
        ApprovingSignatoryFieldNames.NameRegDept,
        ApprovingSignatoryFieldNames.PosRegDept,
        ApprovingSignatoryFieldNames.Approved2,
        ApprovingSignatoryFieldNames.CertifyBy,
        ApprovingSignatoryFieldNames.NamePLS,
        ApprovingSignatoryFieldNames.PRCLicense
    };

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private readonly string? filePathOverride;
    public string JsonFilePath
    {
        get
        {
            return filePathOverride ?? GetJsonFilePath();
        }
    }

    public SignatoryStore(string? filePath = null)
    {
        filePathOverride = string.IsNullOrWhiteSpace(filePath) ? null : filePath;
    }

    public async Task<IReadOnlyList<ApprovingSignatoryRecord>> LoadRecordsAsync()
    {
        EnsureJsonFileExists();

        try
        {
            await using FileStream stream = File.Open(JsonFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            SignatoryDocument? document = await JsonSerializer.DeserializeAsync<SignatoryDocument>(stream, JsonOptions);
            // A missing or null list yields an empty result instead of null.
            return (document?.ApprovalInformations ?? new List<ApprovingSignatoryRecord>())
                .Select(record => NormalizeRecord(record))
                .ToList();
        }
        catch
        {
            return Array.Empty<ApprovingSignatoryRecord>();
        }
    }

    public async Task<IReadOnlyList<string>> ListRegionsAsync()
    {
        IReadOnlyList<ApprovingSignatoryRecord> records = await LoadRecordsAsync();
        // Blank regions are dropped and duplicates differing only in case collapse to the first
        // spelling seen.
        return records
            .Select(record => record.Region ?? string.Empty)
            .Where(region => !string.IsNullOrWhiteSpace(region))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<ApprovingSignatoryRecord?> FindRecordAsync(string region)
    {
        if (string.IsNullOrWhiteSpace(region))
        {
            return null;
        }

        IReadOnlyList<ApprovingSignatoryRecord> records = await LoadRecordsAsync();
        return records.FirstOrDefault(record =>
            string.Equals(record.Region, region, StringComparison.OrdinalIgnoreCase))?.Clone();
    }

    public async Task AddRecordAsync(ApprovingSignatoryRecord record)
    {
        List<ApprovingSignatoryRecord> records = await ReadRecordsForWriteAsync();
        // No duplicate-region check is made, so two records may share a region; find, update and
        // remove then act on the first.
        records.Add(NormalizeRecord(record));
        await SaveRecordsAsync(records);
    }

    public async Task<bool> UpdateRecordAsync(string originalRegion, ApprovingSignatoryRecord record)
    {
        List<ApprovingSignatoryRecord> records = await ReadRecordsForWriteAsync();
        // A blank originalRegion means the region is unchanged, so the new record's own region is
        // the key.
        string lookup = string.IsNullOrWhiteSpace(originalRegion) ? record.Region : originalRegion;
        int index = records.FindIndex(item =>
            string.Equals(item.Region, lookup, StringComparison.OrdinalIgnoreCase));

        if (index < 0)
        {
            return false;
        }

        records[index] = NormalizeRecord(record);
        await SaveRecordsAsync(records);
        return true;
    }

    public async Task<bool> RemoveRecordAsync(string region)
    {
        if (string.IsNullOrWhiteSpace(region))
        {
            return false;
        }

        List<ApprovingSignatoryRecord> records = await ReadRecordsForWriteAsync();
        ApprovingSignatoryRecord? existing = records.FirstOrDefault(item =>
            string.Equals(item.Region, region, StringComparison.OrdinalIgnoreCase));

        if (existing == null)
        {
            return false;
        }

        records.Remove(existing);
        await SaveRecordsAsync(records);
        return true;
    }

    public static ApprovingSignatoryRecord? ReadRecordFromSidecar(CadNodSidecarData? nodInfo, string? jsonFilePath = null)
    {
        ArgumentNullException.ThrowIfNull(nodInfo);
        return ApprovingSignatoryRecord.FromDictionary(ReadSidecarValues(nodInfo, jsonFilePath));
    }

    public static Dictionary<string, string> ReadSidecarValues(CadNodSidecarData? nodInfo, string? jsonFilePath = null)
    {
        ArgumentNullException.ThrowIfNull(nodInfo);

        // Values already stored under the ApproveSig section win. Blank role fields are filled
        // from the drawing's default-data dictionary, then from the signatory file.
        Dictionary<string, string> values = SidecarStore.CollectStringValues(nodInfo, ApproveSigSection);

        if (!nodInfo.Dictionaries.TryGetValue(FrontEndParameterLookup.DefaultDataDictionaryName, out Dictionary<string, object>? defaults))
        {
            defaults = new Dictionary<string, object>();
        }

        foreach (string fieldName in RoleFieldNames)
        {
            if (HasValue(values, fieldName))
            {
                continue;
            }

            if (defaults.TryGetValue(fieldName, out object? rawValue))
            {
                // Defaults may hold strings, JsonElements or other boxed values; all are turned
                // into plain strings here.
                values[fieldName] = NormalizeString(rawValue);
            }
        }

        ApplyApprovingSignatoryFallback(values, jsonFilePath);
        return values;
    }

    public static void WriteRecordToSidecar(CadNodSidecarData? nodInfo, ApprovingSignatoryRecord record)
    {
        ArgumentNullException.ThrowIfNull(nodInfo);

        Dictionary<string, string> values = record.ToDictionary();
        // Region code and revision time are forced on every write, overriding whatever the
        // record's dictionary held.
        values[ApprovingSignatoryFieldNames.RegionCode] = SignatoryStampValues.SignatoryExtensionDefaultRegionCode;
        values[ApprovingSignatoryFieldNames.RevisedDate] = DateTimeOffset.UtcNow.ToString(SignatoryStampValues.SignatoryDatePattern);
        // The final true is passed to StoreValueSet, so this write always uses the overwrite mode.
        SidecarStore.StoreValueSet(nodInfo, ApproveSigSection, values, true);
    }

    public static void WriteSidecarValues(CadNodSidecarData? nodInfo, IDictionary<string, string> values, bool overwriteExisting = true, string? jsonFilePath = null)
    {
        ArgumentNullException.ThrowIfNull(nodInfo);
        ArgumentNullException.ThrowIfNull(values);

        // Defaults are the fully resolved values: sidecar, then drawing defaults, then the region
        // record.
        Dictionary<string, string> defaults = ReadSidecarValues(nodInfo, jsonFilePath);

        foreach (string fieldName in RoleFieldNames)
        {
            if (!defaults.TryGetValue(fieldName, out string? value))
            {
                continue;
            }

            // With overwriteExisting false, only blank or missing fields in values are filled;
            // non-blank ones are kept.
            if (!overwriteExisting && HasValue(values, fieldName))
            {
                continue;
            }

            values[fieldName] = value ?? string.Empty;
        }

        // Approved3 mirrors NameApp1 and Zone2 mirrors PosRegDept, following the same overwrite
        // rule as the role fields.
        if (overwriteExisting || !HasValue(values, ApprovingSignatoryFieldNames.Approved3))
        {
            if (defaults.TryGetValue(ApprovingSignatoryFieldNames.NameApp1, out string? nameApp1))
            {
                values[ApprovingSignatoryFieldNames.Approved3] = nameApp1 ?? string.Empty;
            }
        }

        if (overwriteExisting || !HasValue(values, ApprovingSignatoryFieldNames.Zone2))
        {
            if (defaults.TryGetValue(ApprovingSignatoryFieldNames.PosRegDept, out string? posRegDept))
            {
                values[ApprovingSignatoryFieldNames.Zone2] = posRegDept ?? string.Empty;
            }
        }
    }

    private async Task<List<ApprovingSignatoryRecord>> ReadRecordsForWriteAsync()
    {
        // Read errors propagate so that a later save never replaces a file that could not be read.
        EnsureJsonFileExists();
        await using FileStream stream = File.Open(JsonFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        SignatoryDocument? document = await JsonSerializer.DeserializeAsync<SignatoryDocument>(stream, JsonOptions);
        return (document?.ApprovalInformations ?? new List<ApprovingSignatoryRecord>())
            .Select(record => NormalizeRecord(record))
            .ToList();
    }

    private async Task SaveRecordsAsync(IReadOnlyList<ApprovingSignatoryRecord> records)
    {
        // If the path has no directory part, the application base directory is created instead,
        // which is harmless.
        Directory.CreateDirectory(Path.GetDirectoryName(JsonFilePath) ?? AppContext.BaseDirectory);

        var document = new SignatoryDocument
        {
            ApprovalInformations = records.Select(item => NormalizeRecord(item)).ToList()
        };

        // FileMode.Create truncates, so the whole document is rewritten each save. FileShare.Read
        // lets concurrent readers in LoadRecordsAsync open the file.
        await using FileStream stream = File.Open(JsonFilePath, FileMode.Create, FileAccess.Write, FileShare.Read);
        await JsonSerializer.SerializeAsync(stream, document, JsonOptions);
    }

    private void EnsureJsonFileExists()
    {
        // An existing file is kept unless, on Android, it has no usable entries while the packaged
        // fallback does; only then is it overwritten, so user edits with content are never
        // replaced.
        if (File.Exists(JsonFilePath) && !ShouldRefreshAndroidMirror(JsonFilePath))
        {
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(JsonFilePath) ?? AppContext.BaseDirectory);

        string? androidJson = OperatingSystem.IsAndroid()
            ? SurveyTextLoader.ReadFallback(FileName)
            : null;

        // Packaged Android data is written only when it holds at least one record with some
        // non-blank field; otherwise seeding falls through to the copied file or an empty
        // document.
        if (!string.IsNullOrWhiteSpace(androidJson) && HasApprovingSignatoryEntries(androidJson))
        {
            File.WriteAllText(JsonFilePath, androidJson);
            return;
        }

        string? packagedPath = SurveyTextLoader.ReadTextOrNull(FileName);
        if (!string.IsNullOrWhiteSpace(packagedPath))
        {
            // Copying a file onto itself would throw, so the copy is skipped when the packaged
            // path and the target resolve to the same file, compared ignoring case.
            if (!Path.GetFullPath(packagedPath)
                .Equals(Path.GetFullPath(JsonFilePath), StringComparison.OrdinalIgnoreCase))
            {
                // overwrite is false because this branch can run when the target already exists
                // (the Android refresh case), and File.Copy then throws.
                File.Copy(packagedPath, JsonFilePath, overwrite: false);
            }

            return;
        }

        // Last resort: an empty document with an empty list, so later reads deserialize without
        // error.
        File.WriteAllText(JsonFilePath, JsonSerializer.Serialize(new SignatoryDocument(), JsonOptions));
    }

    private static string GetJsonFilePath()
    {
        if (OperatingSystem.IsAndroid())
        {
            return Path.Combine(
                new DataFolderLocator().GetPath(),
                SeltaNoAndroidRuntimeData.FolderName,
                SeltaNoAndroidRuntimeData.SubFolderName,
                SeltaNoAndroidRuntimeData.DataFolderName,
                FileName);
        }

        return SupportFileLocator.Shared.CreateUserDataPath(FileName);
    }

    private static bool ShouldRefreshAndroidMirror(string filePath)
    {
        if (!OperatingSystem.IsAndroid())
        {
            return false;
        }

        try
        {
            string currentJson = File.ReadAllText(filePath);
            string? androidJson = SurveyTextLoader.ReadFallback(FileName);
            // Refresh only when the current file is empty of data and the fallback has some; a
            // read error keeps the current file.
            return !HasApprovingSignatoryEntries(currentJson) && HasApprovingSignatoryEntries(androidJson);
        }
        catch
        {
            return false;
        }
    }

    private static bool HasApprovingSignatoryEntries(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            SignatoryDocument? document = JsonSerializer.Deserialize<SignatoryDocument>(json, JsonOptions);
            // A record counts as an entry if any one of these text fields is non-blank; all-blank
            // placeholder records do not.
            return (document?.ApprovalInformations ?? new List<ApprovingSignatoryRecord>())
                .Any(record =>
                    !string.IsNullOrWhiteSpace(record.Region) ||
                    !string.IsNullOrWhiteSpace(record.Address) ||
                    !string.IsNullOrWhiteSpace(record.Division) ||
                    !string.IsNullOrWhiteSpace(record.NameChief) ||
                    !string.IsNullOrWhiteSpace(record.PositionChief) ||
                    !string.IsNullOrWhiteSpace(record.NameArd) ||
                    !string.IsNullOrWhiteSpace(record.PosArd) ||
                    !string.IsNullOrWhiteSpace(record.LraName) ||
                    !string.IsNullOrWhiteSpace(record.Admin));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Every record read or written passes through here, so callers never share instances with the
    /// stored list and a null entry in the JSON array becomes an empty record instead of a null.
    /// </summary>
    private static ApprovingSignatoryRecord NormalizeRecord(ApprovingSignatoryRecord? record)
    {
        return (record ?? new ApprovingSignatoryRecord()).Clone();
    }

    private static bool HasValue(IDictionary<string, string> values, string fieldName)
    {
        return values.TryGetValue(fieldName, out string? value) && !string.IsNullOrWhiteSpace(value);
    }

    private static string NormalizeString(object? value)
    {
        // JSON strings are unwrapped without quotes. Other JSON kinds use their raw text, e.g. the
        // number 12 becomes "12". Other values use invariant culture.
        return value switch
        {
            null => string.Empty,
            string text => text,
            JsonElement element when element.ValueKind == JsonValueKind.String => element.GetString() ?? string.Empty,
            JsonElement element => element.ToString(),
            _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty
        };
    }

    private static void ApplyApprovingSignatoryFallback(Dictionary<string, string> values, string? jsonFilePath)
    {
        // When every role field is already filled, the file is not opened at all.
        if (HasAllRoleValues(values))
        {
            return;
        }

        // The region key is the first non-blank of DoneBy, Checked and Approved1, trimmed; e.g.
        // "", " North " and "South" gives "North".
        string preferredRegion = GetPreferredRegion(
            GetValue(values, ApprovingSignatoryFieldNames.DoneBy),
            GetValue(values, ApprovingSignatoryFieldNames.Checked),
            GetValue(values, ApprovingSignatoryFieldNames.Approved1));

        ApprovingSignatoryRecord? match = ResolveRecordForRegion(preferredRegion, jsonFilePath);
        if (match == null)
        {
            return;
        }

        Dictionary<string, string> matchValues = match.ToDictionary();
        foreach (string fieldName in RoleFieldNames)
        {
            if (HasValue(values, fieldName))
            {
                continue;
            }

            if (matchValues.TryGetValue(fieldName, out string? matchValue))
            {
                values[fieldName] = matchValue ?? string.Empty;
            }
        }
    }

    private static bool HasAllRoleValues(Dictionary<string, string> values)
    {
        return RoleFieldNames.All(fieldName => HasValue(values, fieldName));
    }

    private static ApprovingSignatoryRecord? ResolveRecordForRegion(string region, string? jsonFilePath)
    {
        try
        {
            // This runs from static code, so a temporary store is built for the given path or the
            // default one, and the file is seeded if needed.
            SignatoryStore store = new SignatoryStore(jsonFilePath);
            store.EnsureJsonFileExists();

            using FileStream stream = File.Open(store.JsonFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Synchronous read, since callers of ReadSidecarValues are synchronous.
            SignatoryDocument? document = JsonSerializer.Deserialize<SignatoryDocument>(stream, JsonOptions);
            List<ApprovingSignatoryRecord> records = (document?.ApprovalInformations ?? new List<ApprovingSignatoryRecord>())
                .Select(record => NormalizeRecord(record))
                .ToList();

            if (records.Count == 0)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(region))
            {
                ApprovingSignatoryRecord? exactMatch = records.FirstOrDefault(record =>
                    string.Equals(record.Region, region, StringComparison.OrdinalIgnoreCase));
                if (exactMatch != null)
                {
                    return exactMatch.Clone();
                }
            }

            // With no region match, the first record with a region or chief or ARD name is used,
            // so blank placeholder records are skipped. If no record qualifies, the result is
            // null.
            return records.FirstOrDefault(record =>
                !string.IsNullOrWhiteSpace(record.Region) ||
                !string.IsNullOrWhiteSpace(record.NameChief) ||
                !string.IsNullOrWhiteSpace(record.NameArd))?.Clone();
        }
        catch
        {
            return null;
        }
    }

    private static string GetValue(Dictionary<string, string> values, string key)
    {
        if (!values.TryGetValue(key, out string? value))
        {
            return string.Empty;
        }

        return value ?? string.Empty;
    }

    private static string GetPreferredRegion(params string[] values)
    {
        foreach (string value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    private sealed class SignatoryDocument
    {
        public List<ApprovingSignatoryRecord> ApprovalInformations { get; set; } = new();
    }
}
