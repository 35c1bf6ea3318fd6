namespace GalriNor.App.CAD.Models;

/// <summary>
/// Mutable grid + snap configuration.
/// </summary>
public sealed class GridSettings
{
    /// <summary>Whether the dot grid overlay is visible.</summary>
    public bool GridEnabled { get; set; } = true;

    /// <summary>World-unit distance between vertical grid lines.</summary>
    public double GridXSpacing { get; set; } = 50;

    /// <summary>World-unit distance between horizontal grid lines.</summary>
    public double GridYSpacing { get; set; } = 50;

    /// <summary>When true, snap returns to the grid instead of free mouse.</summary>
    public bool SnapToGridEnabled { get; set; } = false;

    /// <summary>World-unit horizontal snap spacing.</summary>
    public double SnapXSpacing { get; set; } = 50;

    /// <summary>World-unit vertical snap spacing (ignored if EqualSnapSpacing).</summary>
    public double SnapYSpacing { get; set; } = 50;

    /// <summary>When true, SnapXSpacing also drives Y.</summary>
    public bool EqualSnapSpacing { get; set; } = true;

    /// <summary>Whether minor grid dots are rendered between major lines.</summary>
    public bool ShowMinorGrid { get; set; } = true;

    /// <summary>Every Nth grid line is drawn as a major (brighter) line.</summary>
    public int MajorGridEvery { get; set; } = 5;
}
