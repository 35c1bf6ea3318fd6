namespace Geometry;

/// <summary>
/// Drawing settings the claimant table text uses.
/// </summary>
public static class SystemVariable
{
    public const string TextStyleName = "Standard";
}
