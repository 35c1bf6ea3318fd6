/*
 * Finds traverse rows for a CAD drawing. It reads JSON map files next to the project, or paths
 * named in the sidecar, and falls back to lists stored inside the sidecar. Load checks the drawing
 * for a usable polyline first, then tries the node rows and the station rows in a fixed order. It
 * tags the rows with the kind of source they came from. Each reader turns JSON arrays or object
 * lists into string dictionaries, builds rows from fixed field names, then drops blank and
 * duplicate rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using App.LotAdjustment;
using App.Validation;
using CadImport;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Project;
using Subdivision;

namespace Boundary;

public sealed class TraverseLoader
{
    /// <summary>
    /// Node rows are loaded before the polyline check. When the drawing has a polyline on the
    /// SG_POLYLINE layer (matched case-insensitively) with at least two vertices, the node rows are
    /// returned even if empty. Station rows are never read in that case. Otherwise non-empty
    /// station rows are preferred over node rows. With neither, the result is an empty list of kind
    /// First.
    /// </summary>
    public TraverseResult Load(CadDrawing drawing, CadNodSidecarData sidecar, string projectPath)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(sidecar);
        var hasTraverseLine = drawing.Entities.OfType<ScPolyline>().Any((polyline) => polyline.LayerName.Equals("SG_POLYLINE", StringComparison.OrdinalIgnoreCase) && polyline.Vertices.Count >= 2);
        var nodeRows = LoadNodeRows(sidecar, projectPath);
        if (hasTraverseLine)
            return new TraverseResult(TraverseRowSourceKind.FirstAlt, nodeRows, true);
        var stationRows = LoadStationRows(sidecar, projectPath);
        if (stationRows.Count > 0)
            return new TraverseResult(TraverseRowSourceKind.Second, stationRows, false);
        if (nodeRows.Count > 0)
            return new TraverseResult(TraverseRowSourceKind.FirstAlt, nodeRows, false);
        return new TraverseResult(TraverseRowSourceKind.First, Array.Empty<SourcedTraverseRow>(), false);
    }
    private static List<SourcedTraverseRow> LoadNodeRows(CadNodSidecarData sidecar, string projectPath)
    {
        // The first file that gives any rows wins. Because the enumeration is lazy, later
        // candidate paths are not even built once a match is found.
        foreach (var path in EnumerateNodeMapFiles(sidecar, projectPath))
            if (ReadRowsFromFile(path, TraverseRowSourceKind.FirstAlt) is var rows && rows.Count > 0)
                return rows;
        // Inline sidecar data is consulted only after every file candidate has come up empty, in
        // the key order shown.
        foreach (var key in new string[] { "node_map", "nodes", "layout" })
            if (sidecar.SeltaNoData.TryGetValue(key, out var data) && ParseRows(data, TraverseRowSourceKind.FirstAlt) is var parsed && parsed.Count > 0)
                return parsed;
        return new List<SourcedTraverseRow>();
    }
    private static List<SourcedTraverseRow> LoadStationRows(CadNodSidecarData sidecar, string projectPath)
    {
        foreach (var path in EnumerateStationMapFiles(sidecar, projectPath))
            if (ReadRowsFromFile(path, TraverseRowSourceKind.Second) is var rows && rows.Count > 0)
                return rows;
        foreach (var key in new string[] { "station_map", "stations" })
            if (sidecar.SeltaNoData.TryGetValue(key, out var data) && ParseRows(data, TraverseRowSourceKind.Second) is var parsed && parsed.Count > 0)
                return parsed;
        return new List<SourcedTraverseRow>();
    }
    private static IEnumerable<string> EnumerateNodeMapFiles(CadNodSidecarData sidecar, string projectPath)
    {
        // Case-insensitive so the same path spelled with different casing is tried once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var directory = GetProjectDirectory(projectPath);
        var baseName = GetBaseName(projectPath);
        if (!string.IsNullOrWhiteSpace(directory) && !string.IsNullOrWhiteSpace(baseName))
        {
            // For example, a project at /work/site.json gives /work/site.node_map.json.
            var defaultPath = Path.Combine(directory, baseName + ".node_map.json");
            if (seen.Add(defaultPath))
                yield return defaultPath;
        }
        foreach (var section in new string[] { "node_map", StringTable.bXM(), StringTable.bVh() })
        {
            var values = SidecarStore.CollectStringValues(sidecar, section);
            foreach (var key in new string[] { "node_json", "node_map_json", "nodes_json" })
            {
                var path = GetTrimmedValue(values, key);
                if (!string.IsNullOrWhiteSpace(path) && seen.Add(path))
                    yield return path;
            }
        }
    }
    private static IEnumerable<string> EnumerateStationMapFiles(CadNodSidecarData sidecar, string projectPath)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var directory = GetProjectDirectory(projectPath);
        var baseName = GetBaseName(projectPath);
        if (!string.IsNullOrWhiteSpace(directory) && !string.IsNullOrWhiteSpace(baseName))
        {
            var defaultPath = Path.Combine(directory, baseName + ".station_map.json");
            if (seen.Add(defaultPath))
                yield return defaultPath;
        }
        var values = SidecarStore.CollectStringValues(sidecar, "station_map");
        foreach (var key in new string[] { "station_json", "station_map_json", "stations_json" })
        {
            var path = GetTrimmedValue(values, key);
            if (!string.IsNullOrWhiteSpace(path) && seen.Add(path))
                yield return path;
        }
    }
    /// <summary>
    /// A missing or unreadable file falls through to the Android SAF lookup. Malformed JSON returns
    /// empty at once, without trying SAF. A file that exists and parses always returns its own
    /// result, even if that result is empty.
    /// </summary>
    private static List<SourcedTraverseRow> ReadRowsFromFile(string path, TraverseRowSourceKind source)
    {
        string content;
        try
        {
            if (File.Exists(path))
            {
                using var stream = File.OpenRead(path);
                using var document = JsonDocument.Parse(stream);
                // Rows are fully copied into strings before the document is disposed, so nothing
                // refers to the JSON buffer afterwards.
                return ParseRows(document.RootElement, source);
            }
        }
        catch (JsonException)
        {
            return new List<SourcedTraverseRow>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        if (AndroidSafProjectFileService.TryResolveName(path, out content) && !string.IsNullOrWhiteSpace(content))
            try
            {
                using var document = JsonDocument.Parse(content);
                return ParseRows(document.RootElement, source);
            }
            catch (JsonException)
            {
                return new List<SourcedTraverseRow>();
            }
        return new List<SourcedTraverseRow>();
    }
    /// <summary>
    /// Accepts either a JSON array or any object sequence. Any other value, including a JSON
    /// object, gives an empty list.
    /// </summary>
    private static List<SourcedTraverseRow> ParseRows(object value, TraverseRowSourceKind source)
    {
        List<SourcedTraverseRow> rows = new List<SourcedTraverseRow>();
        if (value is JsonElement jsonElement && jsonElement.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in jsonElement.EnumerateArray())
            {
                Dictionary<string, string> dictionary = new Dictionary<string, string>();
                CopyJsonProperties(item, dictionary);
                rows.Add(CreateRow(dictionary, source));
            }
        }
        else if (value is IEnumerable<object> enumerable)
        {
            foreach (object item2 in enumerable)
            {
                Dictionary<string, string> dictionary2 = new Dictionary<string, string>();
                CopyValues(item2, dictionary2);
                rows.Add(CreateRow(dictionary2, source));
            }
        }
        // Rows with a blank StationIdentifier are discarded. The rest are de-duplicated on the
        // station identifier, lot number and vertex together.
        return RowDeduplicator.DistinctByKeys(
            rows.Where((row) => !string.IsNullOrWhiteSpace(row.StationIdentifier)),
            (row) => row.StationIdentifier,
            (row) => row.LotNo,
            (row) => row.Vertex);
    }
    /// <summary>
    /// A key that is present but empty still wins over its fallback. For example,
    /// {"polyline_handle":"","point_handle":"A1"} yields an empty handle, not A1.
    /// </summary>
    private static SourcedTraverseRow CreateRow(IReadOnlyDictionary<string, string> values, TraverseRowSourceKind source)
    {
        string text = GetFirstValue(values, "polyline_handle");
        string text2 = GetFirstValue(values, "polyline_label");
        return new SourcedTraverseRow(source, GetFirstValue(values, "sg_spec_id"), GetFirstValue(values, "land_no"), GetFirstValue(values, "polyline_handle", "point_handle"), GetFirstValue(values, "lot_no", "point_label"), GetFirstValue(values, "nod_id"), GetFirstValue(values, "node_key"), GetFirstValue(values, "node_label"), text, text2, GetFirstValue(values, "sg_id"), GetFirstValue(values, "point_uid"), GetFirstValue(values, "station_id"));
    }
    /// <summary>
    /// Path.GetFullPath throws on an empty or null projectPath. So callers must pass a real path.
    /// </summary>
    private static string GetProjectDirectory(string projectPath)
    {
        var text = Path.GetDirectoryName(Path.GetFullPath(projectPath));
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;
        // When the project sits inside a folder that ReportPathBuilder recognises as a reports
        // folder, its parent is used. The map files are then looked for beside the reports folder,
        // not in it.
        if (!ReportPathBuilder.IsReportsFolderName(Path.GetFileName(text)))
            return text;
        return Directory.GetParent(text)?.FullName ?? text;
    }
    /// <summary>
    /// Strips one known map suffix (case-sensitive), so a map file passed as the project still
    /// finds its siblings. For example, site.node_map.json becomes site.node_map, then site.
    /// </summary>
    private static string GetBaseName(string projectPath)
    {
        var text = Path.GetFileNameWithoutExtension(projectPath);
        string[] array = new string[3] { ".node_map", ".station_map", ".sg_station_map" };
        foreach (var text2 in array)
            if (text.EndsWith(text2, StringComparison.Ordinal))
                return text.Substring(0, text.Length - text2.Length);
        return text;
    }
    /// <summary>
    /// Keys are tried in order, and the first one present decides the result. A null stored value
    /// becomes an empty string.
    /// </summary>
    private static string GetFirstValue(IReadOnlyDictionary<string, string> values, params string[] keys)
    {
        foreach (var key in keys)
            if (values.TryGetValue(key, out var value))
                return value ?? string.Empty;
        return string.Empty;
    }
    private static string GetTrimmedValue(IReadOnlyDictionary<string, string> values, string key)
    {
        if (!values.TryGetValue(key, out var value))
            return string.Empty;
        return value?.Trim() ?? string.Empty;
    }
    private static void CopyValues(object source, Dictionary<string, string> target)
    {
        // The concrete Dictionary is tested first. The read-only interface catches other
        // dictionary types. Invariant culture keeps decimals like 1.5 from turning into 1,5 under
        // a comma locale.
        if (source is Dictionary<string, object> dictionary)
        {
            foreach (KeyValuePair<string, object> item in dictionary)
                target[item.Key] = Convert.ToString(item.Value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
        else if (source is IReadOnlyDictionary<string, object> readOnlyDictionary)
        {
            foreach (KeyValuePair<string, object> item2 in readOnlyDictionary)
                target[item2.Key] = Convert.ToString(item2.Value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
        else if (source is JsonElement element)
        {
            // Non-object elements leave the target empty, so the row built from it has only empty
            // fields.
            if (element.ValueKind != JsonValueKind.Object)
                return;
            CopyJsonProperties(element, target);
        }
    }
    private static void CopyJsonProperties(JsonElement element, Dictionary<string, string> target)
    {
        if (element.ValueKind != JsonValueKind.Object)
            return;
        foreach (JsonProperty item in element.EnumerateObject())
            target[item.Name] = (item.Value.ValueKind != JsonValueKind.String) ? item.Value.ToString() : (item.Value.GetString() ?? string.Empty);
    }
}
/// <summary>
/// HasTraverseLine is true only when Load found a usable SG_POLYLINE polyline. In that case Rows
/// are the node rows.
/// </summary>
public sealed record TraverseResult(TraverseRowSourceKind SourceKind, IReadOnlyList<SourcedTraverseRow> Rows, bool HasTraverseLine);
