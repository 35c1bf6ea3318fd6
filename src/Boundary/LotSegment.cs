namespace Boundary;

/// <summary>
/// Holds a boundary segment of a lot and the drawing segments that overlay it.
/// </summary>
public sealed class LotSegment
{
    public string LotNumber { get; set; } = string.Empty;

    public string? BlockNumber { get; set; }

    /// <summary>
    /// Starts as an empty string rather than null, just like LotNumber and BoundarySegment.
    /// </summary>
    public string Layer { get; set; } = string.Empty;

    public string? NS { get; set; }

    public string? Degrees { get; set; }

    public string? Minutes { get; set; }

    public string? EW { get; set; }

    public double Distance { get; set; }

    public string BoundarySegment { get; set; } = string.Empty;

    /// <summary>
    /// Starts empty, so a segment with no overlaying drawing segments shows up as an empty list
    /// rather than null.
    /// </summary>
    public List<OverlayingSegment> OverlayingSegments { get; set; } = [];
}
