namespace GalriNor.App.CAD.Models;

/// <summary>
/// Serializable metadata retained from CAD/ DXF text styles.
/// Avalonia rendering still uses a system font, but these values preserve
/// style information for DXF round trips and future renderer selection.
/// </summary>
public sealed class CadTextStyle
{
    /// <summary>
    /// Parameterless constructor for serializers; "Standard" is the default style name used when
    /// none is supplied.
    /// </summary>
    public CadTextStyle()
        : this("Standard")
    {
    }

    /// <summary>
    /// The name is stored as given; null or empty is not rejected here.
    /// </summary>
    public CadTextStyle(string name)
    {
        Name = name;
    }

    public string Name { get; set; }

    public string FontName { get; set; } = "Arial";

    public string FontFileName { get; set; } = string.Empty;

    public string FontStyle { get; set; } = "Regular";

    public float Height { get; set; }

    public float WidthFactor { get; set; } = 1f;

    public float ObliqueAngle { get; set; }

    public bool IsAnnotative { get; set; }

    public bool MatchTextOrientationToLayout { get; set; }

    public bool IsUpsideDown { get; set; }

    public bool IsBackwards { get; set; }

    public bool IsVertical { get; set; }

    /// <summary>
    /// Copies every property through the name constructor; any new property must be added here or
    /// clones silently fall back to its default.
    /// </summary>
    public CadTextStyle Clone() => new(Name)
    {
        FontName = FontName,
        FontFileName = FontFileName,
        FontStyle = FontStyle,
        Height = Height,
        WidthFactor = WidthFactor,
        ObliqueAngle = ObliqueAngle,
        IsAnnotative = IsAnnotative,
        MatchTextOrientationToLayout = MatchTextOrientationToLayout,
        IsUpsideDown = IsUpsideDown,
        IsBackwards = IsBackwards,
        IsVertical = IsVertical
    };
}
