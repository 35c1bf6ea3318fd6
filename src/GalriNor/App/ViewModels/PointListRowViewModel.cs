using GalriNor.App.CAD.Entities;
using GalriNor.App.Helpers;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Represents a single row in the Modify Point List dialog.
/// </summary>
public sealed class PointListRowViewModel : ViewModelBase
{
    /// <summary>Gets or sets the underlying CAD block reference entity.</summary>
    public ScBlockReference Entity { get; set; } = null!;

    /// <summary>Gets or sets the point number string.</summary>
    public string PointNumber
    {
        get => pointNumber;
        // Null is stored as an empty string, so the getter never returns null even when a binding
        // clears the box.
        set => SetProperty(ref pointNumber, value ?? string.Empty);
    }

    /// <summary>Gets or sets the easting coordinate string.</summary>
    public string Easting
    {
        get => easting;
        set => SetProperty(ref easting, value ?? string.Empty);
    }

    /// <summary>Gets or sets the northing coordinate string.</summary>
    public string Northing
    {
        get => northing;
        set => SetProperty(ref northing, value ?? string.Empty);
    }

    /// <summary>Gets or sets the elevation string.</summary>
    public string Elevation
    {
        get => elevation;
        set => SetProperty(ref elevation, value ?? string.Empty);
    }

    /// <summary>Gets or sets the point description.</summary>
    public string Description
    {
        get => description;
        set => SetProperty(ref description, value ?? string.Empty);
    }

    /// <summary>Gets or sets the survey protocol group name.</summary>
    public string Group
    {
        get => group;
        // Null, empty or whitespace-only input falls back to "ANY", so the row always carries a
        // group name; "  " becomes "ANY".
        set => SetProperty(ref group, string.IsNullOrWhiteSpace(value) ? "ANY" : value);
    }

    private string pointNumber = string.Empty;
    /// <summary>
    /// Coordinates and elevation start as four-decimal zero text rather than empty, so a new row
    /// shows a placeholder value.
    /// </summary>
    private string easting = "0.0000";
    private string northing = "0.0000";
    private string elevation = "0.0000";
    private string description = string.Empty;
    private string group = "ANY";
}
