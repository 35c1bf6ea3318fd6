using Boundary;

namespace GalriNor.App.Services.Survey;

/// <summary>
/// Holds the output from the block boundary calculator.
/// </summary>
public sealed class LdcBoundaryData
{
    public string LotNumber { get; set; } = string.Empty;

    public string? BlockNumber { get; set; }

    public double Area { get; set; }

    /// <summary>
    /// Starts as an empty list rather than null, so callers can enumerate or add lines without a
    /// null check.
    /// </summary>
    public List<BoundaryLine> Lines { get; set; } = [];
}
