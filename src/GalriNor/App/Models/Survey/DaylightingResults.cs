/*
 * Immutable records carry what the daylighting dialog returns: the chosen action, the surface and
 * layer names, sampling and display options, an optional reference polyline, and a list of slope
 * segments, each with ratio, berm and height-limit values. The selection state pairs the polyline
 * id with its display text.
 */
using System;
using System.Collections.Generic;

namespace GalriNor.App.Models.Survey;

public sealed record DaylightingSlopeSegment(
    DaylightingSlopeSegmentType Type,
    string AppliesTo,
    double HorizontalRatio,
    double VerticalRatio,
    double BermWidth,
    double BermSlope,
    double HeightLimit,
    double BermElevation);

public sealed record DaylightingDialogResult(
    DaylightingDialogAction Action,
    string TinSurface,
    string LayerName,
    double SampleInterval,
    bool AutoDetectCutFill,
    bool ColorCode,
    bool ShowProjectionLines,
    bool SingleSlopeMode,
    bool ProjectOutward,
    bool UseCornerProjection,
    Guid? ReferencePolylineId,
    string SelectedPolylineText,
    IReadOnlyList<DaylightingSlopeSegment> Slopes);

public sealed record DaylightingSelectionState(
    Guid? ReferencePolylineId,
    string SelectedPolylineText)
{
    /// <summary>
    /// A single shared instance with no polyline id and empty text, used when nothing is selected.
    /// </summary>
    public static DaylightingSelectionState Empty { get; } = new(null, string.Empty);
}
