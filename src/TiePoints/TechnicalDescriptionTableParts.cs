using GalriNor.App.CAD.Entities;

namespace TiePoints;

/// <summary>
/// A placed lot table block and the lot line it was built for, read from its XData.
/// </summary>
internal sealed record LotReference(ScBlockReference Reference, string LotLabel, string LayerName, string PolylineHandle);

/// <summary>
/// The entities of one lot's detail table, its height, the lot label, the tie-line row it adds to
/// the summary and how many of its rows took a correction.
/// </summary>
internal sealed record TdDetailBuildResult(
    IReadOnlyList<ScEntity> Entities,
    double TableHeight,
    string LotLabel,
    LotCourse TieLineRow,
    int CorrectionCount);

/// <summary>
/// The two title lines of the table header: where the tie line is measured from, and the
/// project name.
/// </summary>
internal sealed record TableHeaderText(string TieLineFromText, string ProjectName);

/// <summary>
/// One side of a lot as the table shows it: the measured values, their printed form and where
/// the measurement came from.
/// </summary>
internal sealed record SegmentReadout(
    double Distance,
    double Azimuth,
    string FormattedBearing,
    string FormattedDistance,
    string Source);
