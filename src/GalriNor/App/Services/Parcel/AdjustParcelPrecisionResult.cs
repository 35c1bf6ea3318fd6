namespace GalriNor.App.Services.Parcel;

/// <summary>
/// Records the result of one coordinate precision pass over a parcel drawing.
/// </summary>
public sealed record AdjustParcelPrecisionResult(
  int CoordinatePrecision,
  int ProcessedPolylineCount,
  int ModifiedPolylineCount,
  int ChangedVertexCount
)
{
  /// <summary>
  /// Returns whether the pass changed at least one vertex.
  /// </summary>
  public bool Changed => ChangedVertexCount > 0;

  /// <summary>
  /// Returns the status message for this pass.
  /// </summary>
  public string Describe()
  {
    // Only ChangedVertexCount picks the wording, and ProcessedPolylineCount is never shown; e.g.
    // 4, 2, 3 gives "4 coordinate values changed across 2 parcel polylines at 3 decimals."
    return Changed
      ? $"{ChangedVertexCount} coordinate values changed across {ModifiedPolylineCount} parcel polylines at {CoordinatePrecision} decimals."
      : $"No coordinate values changed at {CoordinatePrecision} decimals.";
  }
}
