/*
 * Collects counters, timings and memory figures for one drawing import and turns them into text
 * reports. CountEntity tallies source entities by their ACadSharp type, CountUnsupportedType keeps
 * a case-insensitive tally keyed by type name, and CountSurveyEntity tallies converted entities.
 * Callers set the remaining counters directly. BuildSourceSummary reports the source-side tallies,
 * while BuildImportReport reports the imported ones along with unsupported types and XData/NOD
 * figures.
 */
using System.Diagnostics;
using GalriNor.App.CAD.Entities;

namespace CadImport;

/// <summary>
/// Holds diagnostics captured during a DWG import operation.
/// </summary>
public sealed class ImportStatistics
{
    // Metrics / counters.
    public string FileName { get; set; } = string.Empty;
    public long FileSizeBytes { get; set; }
    public string ImportMode { get; set; } = string.Empty;
    public double ImportElapsedMs { get; set; }
    public double TotalElapsedMs { get; set; }
    public double PreviewElapsedMs { get; set; }
    public long MemoryBeforeImportBytes { get; set; }
    public long MemoryAfterImportBytes { get; set; }
    public long MemoryAfterFirstRenderBytes { get; set; }
    public long PreviewBitmapBytes { get; set; }

    public int SourceEntityCount { get; set; }
    public int SourceLines { get; set; }
    public int SourcePolylines { get; set; }
    public int SourceCircles { get; set; }
    public int SourceArcs { get; set; }
    public int SourceText { get; set; }
    public int SourceMText { get; set; }
    public int SourceHatches { get; set; }
    public int SourceInserts { get; set; }
    public int SourceDimensions { get; set; }
    public int SourceLeaders { get; set; }
    public int SourceSplines { get; set; }
    public int SourceImages { get; set; }
    public int SourceUnknown { get; set; }
    public int LayerCount { get; set; }
    public int BlockCount { get; set; }
    public int TotalVertexCount { get; set; }
    public int LargestPolylineVertexCount { get; set; }

    public int EntitiesImported { get; set; }
    public int EntitiesSkipped { get; set; }
    public int LinesImported { get; set; }
    public int PolylinesImported { get; set; }
    public int CirclesImported { get; set; }
    public int ArcsImported { get; set; }
    public int TextImported { get; set; }
    public int MTextImported { get; set; }
    public int BlocksImported { get; set; }
    public int InsertsImported { get; set; }
    public int InsertsSkipped { get; set; }
    public int AttributesImported { get; set; }
    public int LeadersImported { get; set; }
    public int DimensionsImported { get; set; }
    public int TablesImported { get; set; }
    public int HatchesSkipped { get; set; }
    public int XDataImported { get; set; }
    public int XDataSkipped { get; set; }
    public int ForeignXDataImported { get; set; }

    // NOD preservation counters.
    public int RegisteredApplicationsImported { get; set; }
    public int NodXRecordsImported { get; set; }
    public int PluginNodDictionariesImported { get; set; }
    public int PluginNodValuesImported { get; set; }
    public int ForeignNodEntriesImported { get; set; }
    public int ForeignNodEntriesUnpreserved { get; set; }
    public bool MetadataCarrierRestored { get; set; }
    public int MetadataCarrierEntitiesSkipped { get; set; }

    /// <summary>
    /// Internal, so only code in this assembly can set or read it; nothing in this class reads it.
    /// </summary>
    internal bool BlockReferenceDiagnosticLogged { get; set; }

    // Verbose string messages — Debug builds only.
    [Conditional("DEBUG")]
    public void AddMessage(string message) => Messages.Add(message);

    public List<string> Messages { get; } = new List<string>();

    /// <summary>
    /// Filled only by AddCalloutDiagnostic, which also copies each entry into Messages.
    /// </summary>
    public List<string> CalloutBlockDiagnostics { get; } = new List<string>();

    // Entity type counters.
    public Dictionary<string, int> UnsupportedEntityTypes { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Recomputed on every read by summing the dictionary values. For example, {SPLINE=2,
    /// WIPEOUT=1} gives 3, and an empty dictionary gives 0.
    /// </summary>
    public int UnsupportedEntityCount => UnsupportedEntityTypes.Values.Sum();

    /// <summary>
    /// Each call adds one to SourceEntityCount and exactly one category counter. The first matching
    /// branch wins, so a listed type that derives from another listed type must stay above it.
    /// </summary>
    public void CountEntity(ACadSharp.Entities.Entity entity)
    {
        SourceEntityCount++;

        // Falls back to the CLR type name when ObjectName is null. It is only used by the spline
        // and image name checks near the end.
        string typeName = entity.ObjectName ?? entity.GetType().Name;
        if (entity is ACadSharp.Entities.Line)
        {
            SourceLines++;
        }
        else if (entity is ACadSharp.Entities.LwPolyline lwPolyline)
        {
            SourcePolylines++;
            // Vertex totals take in lightweight polylines, 2D polylines and leaders. Only the two
            // polyline kinds update LargestPolylineVertexCount.
            TotalVertexCount += lwPolyline.Vertices.Count;
            LargestPolylineVertexCount = Math.Max(LargestPolylineVertexCount, lwPolyline.Vertices.Count);
        }
        else if (entity is ACadSharp.Entities.Polyline2D polyline2d)
        {
            SourcePolylines++;
            TotalVertexCount += polyline2d.Vertices.Count;
            LargestPolylineVertexCount = Math.Max(LargestPolylineVertexCount, polyline2d.Vertices.Count);
        }
        else if (entity is ACadSharp.Entities.Arc)
        {
            SourceArcs++;
        }
        else if (entity is ACadSharp.Entities.Circle)
        {
            SourceCircles++;
        }
        else if (entity is ACadSharp.Entities.MText)
        {
            SourceMText++;
        }
        else if (entity is ACadSharp.Entities.TextEntity)
        {
            SourceText++;
        }
        else if (entity is ACadSharp.Entities.Hatch)
        {
            SourceHatches++;
        }
        else if (entity is ACadSharp.Entities.Insert)
        {
            SourceInserts++;
        }
        else if (entity is ACadSharp.Entities.Dimension)
        {
            SourceDimensions++;
        }
        else if (entity is ACadSharp.Entities.Leader leader)
        {
            SourceLeaders++;
            TotalVertexCount += leader.Vertices.Count;
        }
        else if (entity is ACadSharp.Entities.MultiLeader)
        {
            // Multileaders count as leaders but add no vertices.
            SourceLeaders++;
        }
        else if (typeName.Contains("SPLINE", StringComparison.OrdinalIgnoreCase))
        {
            SourceSplines++;
        }
        else if (typeName.Contains("RASTER", StringComparison.OrdinalIgnoreCase)
            || typeName.Contains("IMAGE", StringComparison.OrdinalIgnoreCase))
        {
            SourceImages++;
        }
        else
        {
            // Any entity matched by no branch above, whether by type or by name.
            SourceUnknown++;
        }
    }

    /// <summary>
    /// Null, empty or whitespace names are pooled under "(unknown)". Because the dictionary ignores
    /// case, "spline" and "SPLINE" share one entry, and the key keeps the casing first seen.
    /// </summary>
    public void CountUnsupportedType(string? typeName)
    {
        string key = string.IsNullOrWhiteSpace(typeName) ? "(unknown)" : typeName;
        // The first time a key is seen it is stored as 1; after that it becomes the current value
        // plus 1. For example, three calls with "SPLINE" leave SPLINE=3.
        UnsupportedEntityTypes[key] = UnsupportedEntityTypes.TryGetValue(key, out int current) ? current + 1 : 1;
    }

    /// <summary>
    /// Placeholder entities are not counted at all. ScLeader, ScBlockReference and any type not
    /// listed leave every imported counter unchanged.
    /// </summary>
    public void CountSurveyEntity(ScEntity entity, bool isPlaceholder)
    {
        if (isPlaceholder)
        {
            return;
        }

        switch (entity)
        {
            case ScLine: LinesImported++; break;
            case ScPolyline: PolylinesImported++; break;
            case ScCircle: CirclesImported++; break;
            case ScArc: ArcsImported++; break;
            case ScLeader: break;
            case ScMText: MTextImported++; break;
            case ScText: TextImported++; break;
            case ScBlockReference:
                // Math.Max with 0 keeps a non-negative count as it is and raises a negative one to
                // 0; nothing is incremented here.
                InsertsImported = Math.Max(InsertsImported, 0);
                break;
        }
    }

    /// <summary>
    /// Adds directly to Messages rather than calling AddMessage, so callout entries reach Messages
    /// in release builds too.
    /// </summary>
    public void AddCalloutDiagnostic(string message)
    {
        CalloutBlockDiagnostics.Add(message);
        Messages.Add(message);
    }

    /// <summary>
    /// The header line uses the caller-supplied counts, not EntitiesImported. The detailed-counts
    /// line always appears; the unsupported and data lines appear only when they have content.
    /// </summary>
    public string BuildImportReport(int importedEntityCount, int blockReferenceCount)
    {
        string skippedSummary = EntitiesSkipped > 0
            ? $"; Entities skipped: {EntitiesSkipped}"
            : string.Empty;

        // Entries are sorted by key, for example "SPLINE=2, WIPEOUT=1". The line begins with "; "
        // and ends with a newline, so it prints as its own line starting with a semicolon.
        string unsupportedSummary = UnsupportedEntityTypes.Count > 0
            ? "; Unsupported entity types: " + string.Join(", ", UnsupportedEntityTypes.OrderBy(x => x.Key).Select(x => x.Key + "=" + x.Value)) + Environment.NewLine
            : string.Empty;

        string detailedCounts =
            $"Lines: {LinesImported}; LWPolylines/Polylines: {PolylinesImported}; Circles: {CirclesImported}; Arcs: {ArcsImported}; TEXT: {TextImported}; MTEXT: {MTextImported}; Blocks: {BlocksImported}; Inserts: {InsertsImported}; Attributes: {AttributesImported}; Leaders: {LeadersImported}; Dimensions: {DimensionsImported}; Tables: {TablesImported}; Hatches skipped: {HatchesSkipped}{Environment.NewLine}";

        // ForeignNodEntriesUnpreserved does not trigger this line, so it is printed only when
        // another listed counter is non-zero or the carrier was restored. XDataSkipped is never
        // printed.
        string dataCounts = (XDataImported > 0 || ForeignXDataImported > 0
            || RegisteredApplicationsImported > 0 || NodXRecordsImported > 0
            || PluginNodDictionariesImported > 0 || PluginNodValuesImported > 0
            || ForeignNodEntriesImported > 0 || MetadataCarrierRestored)
            ? $"XData: {XDataImported}; Foreign XData preserved: {ForeignXDataImported}; NOD apps: {RegisteredApplicationsImported}; XRECORDs: {NodXRecordsImported}; Plugin dictionaries: {PluginNodDictionariesImported}; Plugin values: {PluginNodValuesImported}; Foreign NOD entries: {ForeignNodEntriesImported}; Unpreserved NOD entries: {ForeignNodEntriesUnpreserved}; Metadata carrier: {(MetadataCarrierRestored ? "recovered" : "absent")}{Environment.NewLine}"
            : string.Empty;

        return
            $"Imported entities: {importedEntityCount} (block references: {blockReferenceCount}){skippedSummary}{Environment.NewLine}" +
            detailedCounts +
            unsupportedSummary +
            dataCounts;
    }

    /// <summary>
    /// Uses the CountEntity tallies plus LayerCount and BlockCount, which callers set. The result
    /// is three lines, each ending in a newline.
    /// </summary>
    public string BuildSourceSummary()
    {
        // A blank file name prints as "<unknown>".
        string name = string.IsNullOrWhiteSpace(FileName) ? "<unknown>" : FileName;

        return
            $"File: {name}{Environment.NewLine}" +
            $"Entities: {SourceEntityCount}; Layers: {LayerCount}; Blocks: {BlockCount}{Environment.NewLine}" +
            $"Lines: {SourceLines}; Polylines: {SourcePolylines}; Circles: {SourceCircles}; Arcs: {SourceArcs}; Text: {SourceText}; MText: {SourceMText}; Hatches: {SourceHatches}; Inserts: {SourceInserts}; Dimensions: {SourceDimensions}; Leaders: {SourceLeaders}; Splines: {SourceSplines}; Images: {SourceImages}; Unknown: {SourceUnknown}{Environment.NewLine}";
    }
}
