/*
 * Checks a CAD drawing and its sidecar data for conformance, then exports a PDF report.
 * RunConformance first calls ParcelPrecision.AdjustParcelPrecision. ConformanceContextBuilder then
 * gathers polylines on six named layers, their per-layer counts and sidecar evidence.
 * ResolveProfile reads profile values from sidecar dictionaries and nearby files, and
 * PolylineValidator runs a preflight whose blocking errors stop the run before export. After any
 * export attempt, a summary is stored back into the sidecar's LDC_EXECUTION value set, so the
 * sidecar object passed in is shared state that this method writes to.
 */
using System.Text.Json;
using Boundary;
using CadImport;
using ParcelImport;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;

namespace App.Validation;

public sealed class ConformanceService
{
    private readonly ConformanceContextBuilder _contextBuilder;
    private readonly PolylineValidator _polylineValidator;
    private readonly ReportExporter _reportExporter;

    /// <summary>
    /// Each collaborator is optional, and a null argument is replaced by a new default instance;
    /// the default exporter is constructed with a null argument.
    /// </summary>
    public ConformanceService(
        ConformanceContextBuilder? contextBuilder = null,
        PolylineValidator? polylineValidator = null,
        ReportExporter? reportExporter = null)
    {
        _contextBuilder = contextBuilder ?? new ConformanceContextBuilder();
        _polylineValidator = polylineValidator ?? new PolylineValidator();
        _reportExporter = reportExporter ?? new ReportExporter(null);
    }

    /// <summary>
    /// A blank dxfPath gives a failure result rather than an exception; only a null drawing or
    /// sidecar throws.
    /// </summary>
    public LdcComplexConformanceResult RunConformance(CadDrawing drawing, CadNodSidecarData sidecarData, string dxfPath, string? outputPath = null)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(sidecarData);

        if (string.IsNullOrWhiteSpace(dxfPath))
        {
            return LdcComplexConformanceResult.Create("DXF source path is required for complex LDC report export.", null, null, null);
        }

        // GetDirectoryName returns null for a root path, and then the user's Documents folder is
        // used instead. For example, site.dxf in folder jobs with no outputPath gives
        // jobs/output/site_LDC-Core-Report.pdf.
        string sourceDirectory = Path.GetDirectoryName(Path.GetFullPath(dxfPath))
            ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        string drawingId = Path.GetFileNameWithoutExtension(dxfPath);
        string effectiveOutputPath = string.IsNullOrWhiteSpace(outputPath)
            ? Path.Combine(sourceDirectory, "output", drawingId + "_LDC-Core-Report.pdf")
            : outputPath;

        // This call comes before the context is built, so validation and export both run after it.
        ParcelPrecision.AdjustParcelPrecision(drawing, sidecarData, true, false);

        ValidationInput assignments = _contextBuilder.BuildContext(drawing, sidecarData, dxfPath);
        // The profile is resolved before the preflight so that even a failed preflight can return
        // the profile description.
        LdcProfileResolution resolution = ResolveProfile(sidecarData, assignments);
        ValidationReport preflight = _polylineValidator.BuildReport(assignments);
        // A blocking failure returns before export and before the execution record is stored, so
        // the sidecar gets no LDC_EXECUTION update in that case.
        if (preflight.HasBlockingErrors)
        {
            return LdcComplexConformanceResult.Create(
                "Complex LDC preflight failed before PDF export.",
                effectiveOutputPath,
                preflight.Messages,
                resolution.DescribeProfile());
        }

        LdcReportExportResult exportResult = _reportExporter.ExportReportWithSidecar(drawing, sidecarData, effectiveOutputPath);
        List<ValidationIssue> messages = preflight.Messages.ToList();
        if (exportResult.AdapterMessages is not null)
        {
            // Adapter messages from the exporter become error issues and are appended after the
            // preflight messages.
            messages.AddRange(exportResult.AdapterMessages.Select(ValidationIssue.Error));
        }

        // The record is stored whether or not export succeeded. Assumed and
        // SurveyProcedureOverride both hold the resolved procedure, and a layer missing from the
        // counts is written as 0. The timestamp uses the round-trip "O" format in invariant
        // culture.
        SidecarStore.StoreValueSet(sidecarData, "LDC_EXECUTION", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Executor"] = "LdcComplexConformanceService",
            ["Profile"] = "Complex",
            ["SurveyProcedure"] = "ComplexSubdivision",
            ["LdcCategory"] = "Core",
            ["Assumed"] = resolution.SurveyProcedure.Value,
            ["SurveyProcedureOverride"] = resolution.SurveyProcedure.Value,
            ["Conformance"] = resolution.Conformance.Value,
            ["LotCount"] = resolution.LotCount.Value,
            ["ProcessResultant"] = resolution.ProcessResultant.Value,
            ["OutputPdf"] = effectiveOutputPath,
            ["ProfileMatch"] = "LdcComplexConformanceService",
            ["ExportStatus"] = exportResult.Success ? "Succeeded" : "Failed",
            ["Boundary"] = assignments.LayerCounts.GetValueOrDefault("BOUNDARY").ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["Roadway"] = assignments.LayerCounts.GetValueOrDefault("ROADWAY").ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["Lots"] = assignments.LayerCounts.GetValueOrDefault("LOTS").ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["Background"] = assignments.LayerCounts.GetValueOrDefault("BACKGROUND").ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["Notes"] = assignments.LayerCounts.GetValueOrDefault("NOTES").ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["Text"] = assignments.LayerCounts.GetValueOrDefault("TEXT").ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["GeneratedAtUtc"] = DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
        }, true);

        if (!exportResult.Success)
        {
            return LdcComplexConformanceResult.Create(exportResult.Message, effectiveOutputPath, messages, resolution.DescribeProfile());
        }

        // Only a successful export reports the sheet counts from the exporter.
        return new LdcComplexConformanceResult(
            true,
            exportResult.Message,
            effectiveOutputPath,
            exportResult.SheetCount,
            exportResult.MotherLotSheetCount,
            exportResult.ResultantLotSheetCount,
            messages,
            resolution.DescribeProfile());
    }

    /// <summary>
    /// Each value carries the sidecar source that supplied it or a fallback label. The flag is
    /// false only when Conformance reads "None" in any letter case, so a missing value falls back
    /// to "Standard" and yields true. The procedure is tried under Assumed, then ProcedureType,
    /// then SurveyProcedureOverride.
    /// </summary>
    private static LdcProfileResolution ResolveProfile(CadNodSidecarData sidecarData, ValidationInput assignments)
    {
        SourcedValue conformance = ReadValue(sidecarData, "Conformance", "Standard", "default-conformance");
        SourcedValue lotCount = ReadValue(sidecarData, "LotCount", string.Empty, "not-found");
        SourcedValue procedure = ReadValue(sidecarData, ["Assumed", "ProcedureType", "SurveyProcedureOverride"], "Unknown", "default-procedure");
        SourcedValue processResultant = ReadValue(sidecarData, "ProcessResultant", string.Empty, "not-found");

        return new LdcProfileResolution(
            !conformance.Value.Equals("None", StringComparison.OrdinalIgnoreCase),
            conformance,
            lotCount,
            procedure,
            processResultant,
            assignments.LayerCounts.GetValueOrDefault("BACKGROUND"),
            assignments.LayerCounts.GetValueOrDefault("LOTS"),
            assignments.LayerCounts.GetValueOrDefault("NOTES"),
            assignments.LayerCounts.GetValueOrDefault("TEXT"),
            LoadDictionaryEvidence(assignments.DrawingDirectory, assignments.DrawingName));
    }

    /// <summary>
    /// Each key is probed with an empty fallback so that a miss shows up as a blank value. The
    /// first non-blank candidate is returned with its own source label, and the caller's fallback
    /// applies only when every key misses or the list is empty.
    /// </summary>
    private static SourcedValue ReadValue(CadNodSidecarData sidecarData, IReadOnlyList<string> keys, string fallbackValue, string fallbackSource)
    {
        foreach (string key in keys)
        {
            SourcedValue candidate = ReadValue(sidecarData, key, string.Empty, "not-found");
            if (!string.IsNullOrWhiteSpace(candidate.Value))
            {
                return candidate;
            }
        }

        return new SourcedValue(fallbackValue, fallbackSource);
    }

    /// <summary>
    /// The LDC_PROFILE dictionary is searched first and reported as "sidecar". After it, nine named
    /// value sets are searched in fixed order, and the first non-blank value wins, trimmed and
    /// labelled with its set name. LDC_EXECUTION is searched last, so a value stored there by an
    /// earlier run is used only when no other set supplies the key.
    /// </summary>
    private static SourcedValue ReadValue(CadNodSidecarData sidecarData, string key, string fallbackValue, string fallbackSource)
    {
        if (sidecarData.Dictionaries.TryGetValue("LDC_PROFILE", out Dictionary<string, object>? profileValues)
            && TryReadValue(profileValues, key, out string profileValue))
        {
            return new SourcedValue(profileValue, "sidecar");
        }

        foreach (string dictionaryName in new[] { "DXF_HANDOFF_MARKDOWN", "LDC_PROFILE_OVERRIDE", "LDC_WORKSPACE", "DXF_PROFILE_OBSERVED", "DXF_HEADER", "DXF_XDATA", "DXF_EXTRA", "DXF_METADATA", "LDC_EXECUTION" })
        {
            if (SidecarStore.CollectSurveyValues(sidecarData, dictionaryName).TryGetValue(key, out string? value)
                && !string.IsNullOrWhiteSpace(value))
            {
                return new SourcedValue(value.Trim(), "sidecar:" + dictionaryName);
            }
        }

        return new SourcedValue(fallbackValue, fallbackSource);
    }

    /// <summary>
    /// The key match ignores case and stops at the first match. If that value is blank, the method
    /// returns false without looking at later keys. The value is converted with invariant culture,
    /// so an integer 12 becomes "12".
    /// </summary>
    private static bool TryReadValue(IReadOnlyDictionary<string, object> values, string key, out string value)
    {
        value = string.Empty;
        foreach (KeyValuePair<string, object> pair in values)
        {
            if (pair.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                value = Convert.ToString(pair.Value, System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
                return !string.IsNullOrWhiteSpace(value);
            }
        }

        return false;
    }

    /// <summary>
    /// For base name site, the two probed files are site.dictionary.json and site -
    /// Dictionary.json. Layer counts from each file are kept under that file's own name in counts,
    /// and the three flags record whether the named sibling files exist.
    /// </summary>
    private static DictionaryEvidence LoadDictionaryEvidence(string sourceDirectory, string sourceBaseName)
    {
        Dictionary<string, Dictionary<string, int>> counts = new(StringComparer.OrdinalIgnoreCase);
        bool hasCachedDictionary = TryMergeDictionary(Path.Combine(sourceDirectory, sourceBaseName + ".dictionary.json"), counts);
        bool hasDxfDictionary = TryMergeDictionary(Path.Combine(sourceDirectory, sourceBaseName + " - Dictionary.json"), counts);

        return new DictionaryEvidence(
            hasCachedDictionary,
            hasDxfDictionary,
            File.Exists(Path.Combine(sourceDirectory, "1-MOTHER_LOT_PROCESSING_TABLE.rtf")),
            File.Exists(Path.Combine(sourceDirectory, "2-RESULTANT_LOT_PROCESSING_TABLE.rtf")),
            File.Exists(Path.Combine(sourceDirectory, "workspace-last-drawing-source.txt")),
            counts);
    }

    /// <summary>
    /// The method returns false only when the file does not exist. A file that exists but cannot be
    /// read or parsed still returns true, with a marker bucket holding dictionary_read_error = 0. A
    /// root that is not an array gives an empty bucket.
    /// </summary>
    private static bool TryMergeDictionary(string dictionaryPath, Dictionary<string, Dictionary<string, int>> counts)
    {
        if (!File.Exists(dictionaryPath))
        {
            return false;
        }

        try
        {
            using FileStream stream = File.OpenRead(dictionaryPath);
            using JsonDocument document = JsonDocument.Parse(stream);
            Dictionary<string, int> bucket = new(StringComparer.OrdinalIgnoreCase);
            if (document.RootElement.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in document.RootElement.EnumerateArray())
                {
                    // Items that are not objects, or that have no Entities array, add nothing.
                    if (!TryGetProperty(item, "Entities", out JsonElement entriesElement)
                        || entriesElement.ValueKind != JsonValueKind.Array)
                    {
                        continue;
                    }

                    foreach (JsonElement entry in entriesElement.EnumerateArray())
                    {
                        // A missing or null Layer counts as (unassigned). A non-string Layer makes
                        // GetString throw, and the catch then replaces the whole file's bucket
                        // with the error marker. For example, entities with Layer LOTS, LOTS and
                        // no layer give LOTS 2 and (unassigned) 1.
                        string layer = TryGetProperty(entry, "Layer", out JsonElement layerElement)
                            ? layerElement.GetString() ?? "(unassigned)"
                            : "(unassigned)";
                        bucket[layer] = bucket.GetValueOrDefault(layer) + 1;
                    }
                }
            }

            counts[Path.GetFileName(dictionaryPath)] = bucket;
            return true;
        }
        catch (Exception)
        {
            counts[Path.GetFileName(dictionaryPath)] = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                ["dictionary_read_error"] = 0,
            };

            return true;
        }
    }

    /// <summary>
    /// Name matching here is case-sensitive, unlike the other lookups, and the first property with
    /// that name wins. A non-object element always yields false.
    /// </summary>
    private static bool TryGetProperty(JsonElement element, string propertyName, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (property.NameEquals(propertyName))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }
}

/// <summary>
/// Picks out polylines on a fixed set of layers, counts them per layer and merges string evidence
/// from five sidecar value sets. It also records which nearby files exist next to the DXF.
/// </summary>
public sealed class ConformanceContextBuilder
{
    /// <summary>
    /// The list drives both the polyline filter and the keys of the count dictionary, so every
    /// listed layer gets a count, even when it is zero.
    /// </summary>
    private static readonly string[] LayerNames = { "BOUNDARY", "ROADWAY", "LOTS", "BACKGROUND", "NOTES", "TEXT" };

    public ValidationInput BuildContext(CadDrawing drawing, CadNodSidecarData sidecarData, string dxfPath)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(sidecarData);

        // With a blank path, both the directory and the base name stay empty.
        string sourceDirectory = !string.IsNullOrWhiteSpace(dxfPath)
            ? Path.GetDirectoryName(Path.GetFullPath(dxfPath)) ?? string.Empty
            : string.Empty;
        string sourceBaseName = string.IsNullOrWhiteSpace(dxfPath)
            ? string.Empty
            : Path.GetFileNameWithoutExtension(dxfPath);

        List<ScPolyline> linework = drawing.Entities.OfType<ScPolyline>()
            .Where(polyline => LayerNames.Any(name => polyline.LayerName.Equals(name, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // Three polylines on "lots" and one on "Boundary" give LOTS 3, BOUNDARY 1 and 0 for the
        // other four layers.
        Dictionary<string, int> layerCounts = LayerNames.ToDictionary(name => name, name => linework.Count(item => item.LayerName.Equals(name, StringComparison.OrdinalIgnoreCase)), StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> evidence = new(StringComparer.OrdinalIgnoreCase);
        // Later sets overwrite earlier ones for the same key, so DXF_HANDOFF_MARKDOWN wins over
        // DXF_HEADER. Blank values are skipped so they never erase an earlier one.
        AddEvidenceRange(evidence, SidecarStore.CollectStringValues(sidecarData, "DXF_HEADER"));
        AddEvidenceRange(evidence, SidecarStore.CollectStringValues(sidecarData, "DXF_EXTRA"));
        AddEvidenceRange(evidence, SidecarStore.CollectStringValues(sidecarData, "DXF_METADATA"));
        AddEvidenceRange(evidence, SidecarStore.CollectStringValues(sidecarData, "DXF_PROFILE_OBSERVED"));
        AddEvidenceRange(evidence, SidecarStore.CollectStringValues(sidecarData, "DXF_HANDOFF_MARKDOWN"));

        // The JSON check looks only at the top level of the directory, and the Directory.Exists
        // guard keeps a missing directory from throwing during enumeration.
        return new ValidationInput(
            linework,
            layerCounts,
            evidence,
            sourceDirectory,
            sourceBaseName,
            File.Exists(Path.Combine(sourceDirectory, "workspace-last-drawing-source.txt")),
            File.Exists(Path.Combine(sourceDirectory, "2-RESULTANT_LOT_PROCESSING_TABLE.rtf")),
            File.Exists(Path.Combine(sourceDirectory, "1-MOTHER_LOT_PROCESSING_TABLE.rtf")),
            Directory.Exists(sourceDirectory)
                && Directory.EnumerateFiles(sourceDirectory, "*.json").Any());
    }

    private static void AddEvidenceRange(Dictionary<string, string> target, IReadOnlyDictionary<string, string> source)
    {
        foreach (KeyValuePair<string, string> pair in source)
        {
            if (!string.IsNullOrWhiteSpace(pair.Value))
            {
                target[pair.Key] = pair.Value;
            }
        }
    }
}
