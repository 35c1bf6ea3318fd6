/*
 * Carries one traverse row's unparsed text fields plus its source kind, and chooses which field
 * identifies the station.
 */
using App.Validation;

namespace Boundary;

public sealed record SourcedTraverseRow(
    TraverseRowSourceKind SourceKind,
    string? LotNo,
    string? Vertex,
    string? AzimuthAngle,
    string? Distance,
    string? PtNorthing,
    string? PtEasting,
    string? PtDesc,
    string? TraverseNo,
    string? StationNo,
    string? TNorthing,
    string? TEasting,
    string? Tdesc)
{
    /// <summary>
    /// Second-kind rows use StationNo; every other kind falls back to TraverseNo, so the result may
    /// be null.
    /// </summary>
    public string? StationIdentifier =>
        SourceKind == TraverseRowSourceKind.Second
            ? StationNo
            : TraverseNo;
}
