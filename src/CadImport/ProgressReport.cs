/*
 * Immutable progress snapshot for a CAD import, with named stage strings and factories that either
 * omit the progress numbers or clamp a percentage into range.
 */
using System;

namespace CadImport;

public sealed record ProgressReport(
    string Stage,
    string Message,
    double? Percent,
    int? ProcessedEntities,
    int? TotalEntities)
{
    // Stages and the common message of a DWG/DXF import.
    public const string ImportStage = "Importing DWG/DXF";
    public const string ImportOpenDocumentStage = "Opening document";
    public const string ImportVectorPrepareStage = "Preparing vectors";
    public const string ImportRestoreBlockDefinitionsStage = "Restoring block definitions";
    public const string ImportConvertEntitiesStage = "Converting entities";

    /// <summary>
    /// Leaves Percent and both entity counts null, for updates with no measurable progress.
    /// </summary>
    public static ProgressReport Create(string stage, string message)
        => new(stage, message, null, null, null);

    /// <summary>
    /// Percent is clamped to 0–100, so 120 becomes 100 and -5 becomes 0; entity counts pass through
    /// unchecked.
    /// </summary>
    public static ProgressReport Create(
        string stage,
        string message,
        double percent,
        int? processedEntities = null,
        int? totalEntities = null)
        => new(stage, message, Math.Clamp(percent, 0d, 100d), processedEntities, totalEntities);
}
