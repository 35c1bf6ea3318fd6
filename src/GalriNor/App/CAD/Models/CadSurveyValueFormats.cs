namespace GalriNor.App.CAD.Models;

/// <summary>
/// Format strings for survey values written to sidecar data, so they read back unchanged.
/// </summary>
public static class CadSurveyValueFormats
{
    public const string CoordinateRoundTrip = "R";
    public const string DateTimeOffsetRoundTrip = "O";
}
