namespace Boundary;

/// <summary>
/// Holds calculation validation information about a boundary line
/// component and its overlaying segment in the drawing.
/// </summary>
public sealed class OverlayingSegment
{
    public string LotNumber { get; set; } = string.Empty;

    public string? LotIdentifier { get; set; }

    public string? BlockNumber { get; set; }

    /// <summary>
    /// Layer and Segment start as empty strings rather than null, so string operations on them need
    /// no null check.
    /// </summary>
    public string Layer { get; set; } = string.Empty;

    public string Segment { get; set; } = string.Empty;

    public string? NS { get; set; }

    public string? Degrees { get; set; }

    public string? Minutes { get; set; }

    public string? EW { get; set; }

    /// <summary>
    /// Held as a number, unlike the string Distance on BoundaryLine, so it can be compared with the
    /// calculated length without parsing.
    /// </summary>
    public double OriginalDistance { get; set; }
}
