namespace Geometry;

/// <summary>
/// Colour of the claimant table grid: the grey nearest to RGB 156,156,156 in the colour index.
/// </summary>
public static class ColorTargets
{
    public const string RGB156156156 = "8 Gray";
}
