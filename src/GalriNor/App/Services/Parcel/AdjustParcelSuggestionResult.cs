namespace GalriNor.App.Services.Parcel;

/// <summary>
/// Internal adjustment suggestion result.
/// </summary>
/// <param name="Succeeded">Whether a suggestion was produced.</param>
/// <param name="Message">Failure reason or suggestion message.</param>
/// <param name="LotNumber">The adjusted lot identifier.</param>
/// <param name="LineNumber">The suggested survey line identifier.</param>
/// <param name="AreaToSubtract">The area amount to subtract.</param>
public sealed record AdjustParcelSuggestionResult(
  bool Succeeded,
  string Message,
  string LotNumber,
  string LineNumber,
  double AreaToSubtract
)
{
  /// <summary>
  /// Creates a successful result.
  /// </summary>
  public static AdjustParcelSuggestionResult Success(
    string lot, string line, double area, string message
  ) => new(true, message, lot, line, area);

  /// <summary>
  /// Creates a failed result.
  /// </summary>
  public static AdjustParcelSuggestionResult Failure(string message)
    => new(false, message, string.Empty, string.Empty, 0);
}
