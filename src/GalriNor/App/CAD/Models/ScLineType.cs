namespace GalriNor.App.CAD.Models;

/// <summary>
/// A named line type of the drawing. Converts to its name wherever a line type name is expected.
/// </summary>
public sealed record ScLineType(string Name)
{
    /// <summary>The solid line type, which is also the default of a new layer.</summary>
    public static ScLineType Continuous { get; } = new("Continuous");

    public static implicit operator string(ScLineType lineType) => lineType.Name;

    public override string ToString() => Name;
}
