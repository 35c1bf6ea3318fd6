namespace Boundary;

/// <summary>
/// Holds a single line component of a block boundary.
/// </summary>
public sealed class BoundaryLine
{
    /// <summary>Gets or sets the polygon vertex where the line begins.</summary>
    public string? From { get; set; }

    /// <summary>Gets or sets the polygon vertex where the line ends.</summary>
    public string? To { get; set; }

    /// <summary>Gets or sets the heading N or S.</summary>
    public string? NS { get; set; }

    /// <summary>Gets or sets the angle value from 0 to 90 degrees.</summary>
    public string? Degrees { get; set; }

    /// <summary>Gets or sets the angle in minutes from 00 to 59.</summary>
    public string? Minutes { get; set; }

    /// <summary>Gets or sets the heading E or W.</summary>
    public string? EW { get; set; }

    /// <summary>Gets or sets the length of the line.</summary>
    public string? Distance { get; set; }

    /// <summary>Gets or sets the x coordinate of the polygon vertex where the line begins.</summary>
    public double FromX { get; set; }

    /// <summary>Gets or sets the y coordinate of the polygon vertex where the line begins.</summary>
    public double FromY { get; set; }

    /// <summary>Gets or sets the x coordinate of the polygon vertex where the line ends.</summary>
    public double ToX { get; set; }

    /// <summary>Gets or sets the y coordinate of the polygon vertex where the line ends.</summary>
    public double ToY { get; set; }

    /// <summary>Gets or sets the lot number of the adjoining lot.</summary>
    public string? Adjoining { get; set; }
}
