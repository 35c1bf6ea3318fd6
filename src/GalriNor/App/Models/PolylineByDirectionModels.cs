/*
 * Immutable records that carry dialog results and the full input for building a polyline from a
 * list of courses, each course's bearing and distance kept as unparsed text.
 */
namespace GalriNor.App.Models;

public sealed record PolyDirCoordinatesDialogResult(double Northing, double Easting);

public sealed record SegmentLabelerDialogResult(string LabelText);

public sealed record PolylineByDirectionCourseInput(string BearingOrAzimuth, string DistanceText);

/// <summary>
/// The start coordinates are nullable, so the options can be built with them unset.
/// </summary>
public sealed record PolylineByDirectionOptions(
    PolylineByDirectionStartMethod StartMethod,
    double? StartNorthing,
    double? StartEasting,
    string TiePointName,
    IReadOnlyList<PolylineByDirectionCourseInput> Courses,
    bool ClosePolyline,
    string LayerName,
    string ColorName,
    string LineTypeName);
