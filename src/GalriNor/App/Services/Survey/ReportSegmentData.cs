/*
 * One segment between two corners: bearing text and an optional distance.
 */
#nullable disable

namespace GalriNor.App.Services.Survey;

public sealed record ReportSegmentData(
    string FromCorner,
    string ToCorner,
    string Bearing,
    double? Distance);
