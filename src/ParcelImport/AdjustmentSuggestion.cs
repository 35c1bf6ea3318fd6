namespace ParcelImport;

/// <summary>
/// One adjustment suggestion.
/// </summary>
/// <param name="SuggestionNumber">The suggestion's number.</param>
/// <param name="LotNumber">The adjusted lot identifier.</param>
/// <param name="LineNumber">The survey line identifier.</param>
/// <param name="AreaToSubtract">The area to subtract from the survey line.</param>
/// <param name="Description">The suggestion's description.</param>
/// <param name="ProjectedReport">The resulting lot projection.</param>
/// <param name="ProjectedDifference">The resulting difference from intent.</param>
public sealed record AdjustmentSuggestion(
  int SuggestionNumber,
  string LotNumber,
  string LineNumber,
  double AreaToSubtract,
  string Description,
  string ProjectedReport,
  double ProjectedDifference
);
