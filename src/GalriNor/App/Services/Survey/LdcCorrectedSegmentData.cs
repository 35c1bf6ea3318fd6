namespace GalriNor.App.Services.Survey;

/// <summary>
/// Holds the corrected distance and bearing of a boundary segment and where they came from.
/// </summary>
public readonly record struct LdcCorrectedSegmentData (
    double Distance,
    bool HasDistanceCorrection,
    bool HasBearingCorrection,
    LdcBearingData Bearing,
    string? SourceLayer = null,
    string? SourceLotNumber = null,
    string? SourceBlockNumber = null,
    string? SourceBoundarySegment = null);
