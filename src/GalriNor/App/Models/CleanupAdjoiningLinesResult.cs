/*
 * Holds the counts from one Adjoining Lines cleanup run in an immutable record. It derives the
 * totals and a one-line summary from those counts.
 */
namespace GalriNor.App.Models;

/// <summary>Result of the Adjoining Lines cleanup run.</summary>
public sealed record CleanupAdjoiningLinesResult(
    int MotherLotPolylineCount,
    int ResultantLotPolylineCount,
    int AdjoiningLineCount,
    int AdjoiningPolylineCount,
    int DeletedLineCount,
    int DeletedPolylineCount,
    int LinesOverlayingResultantLot,
    int LinesOverlayingMotherLot,
    int LinesIntersectingMotherLot,
    int PolylinesOverlayingResultantLot)
{
    /// <summary>
    /// Adds the deleted LINE and LWPOLYLINE entities, so 3 lines and 2 polylines give 5.
    /// </summary>
    public int DeletedEntityCount => DeletedLineCount + DeletedPolylineCount;

    /// <summary>
    /// Counts the adjoining lines and polylines whatever was deleted, so it can exceed
    /// DeletedEntityCount.
    /// </summary>
    public int CandidateCount => AdjoiningLineCount + AdjoiningPolylineCount;

    /// <summary>
    /// Rebuilt on each read. It leaves out the mother and resultant lot polyline counts and both
    /// adjoining counts.
    /// </summary>
    public string Summary =>
        $"ADJ deleted {DeletedLineCount} LINE and {DeletedPolylineCount} LWPOLYLINE; overlapping RES {LinesOverlayingResultantLot} LINE and {LinesOverlayingMotherLot} MOTHER; M/R cross {LinesIntersectingMotherLot} LINE and {PolylinesOverlayingResultantLot}";
}
