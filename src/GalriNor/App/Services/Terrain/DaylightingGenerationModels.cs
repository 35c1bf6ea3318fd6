using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.Services.Terrain;

/// <summary>
/// What the daylighting dialog asks DaylightingGenerationService to build.
/// </summary>
public sealed record DaylightingGenerationRequest(
    Guid ReferencePolylineId,
    string TinSurfaceName,
    string LayerName,
    double SampleInterval,
    bool AutoDetectCutFill,
    bool ColorCode,
    bool ShowProjectionLines,
    bool SingleSlopeMode,
    IReadOnlyList<DaylightingSlopeSegment> Slopes,
    bool ProjectOutward,
    bool UseCornerProjection);

/// <summary>
/// Outcome of a daylighting run: the point counts, the log lines in order and the entities added
/// to the drawing.
/// </summary>
public sealed record DaylightingGenerationResult(
    bool Success,
    int SlopeLinePointCount,
    int CutPointCount,
    int FillPointCount,
    IReadOnlyList<string> Messages,
    IReadOnlyList<ScEntity> CreatedEntities)
{
    /// <summary>A run that stopped before computing anything; the message says why.</summary>
    public static DaylightingGenerationResult Failure(string message)
        => new(false, 0, 0, 0, [message], Array.Empty<ScEntity>());
}
