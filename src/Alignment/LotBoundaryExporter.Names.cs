namespace Alignment;

internal static partial class LotBoundaryExporter
{
    /// <summary>
    /// File the lot lines are written to; overlay files prefix it with their own base name.
    /// </summary>
    private const string LotLinesJsonFileName = "LotLines.json";

    // Bearing formats: degrees-minutes-seconds (the default), decimal degrees, anything else
    // whole minutes.
    private const string OverlayBearingFormatMinutesSeconds = "DMS";
    private const string OverlayBearingFormatDecimal = "Decimal";

    /// <summary>
    /// Fixed-point format prefix; the digit count is appended.
    /// </summary>
    private const string OverlayDecimalFormat = "F";
}
