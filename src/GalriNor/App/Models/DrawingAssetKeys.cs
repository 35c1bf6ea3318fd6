namespace GalriNor.App.Models;

/// <summary>
/// Resource keys of the icons and brushes that the layer rows show, the same keys the layer
/// manager's rows use.
/// </summary>
public static class DrawingAssetKeys
{
    public const string Visible = "IconOnBulb";
    public const string Hidden = "IconOffBulb";
    public const string Locked = "IconLocked";
    public const string Unlocked = "IconUnlocked";
    public const string SafeBrush = "IconOnBrush";
    public const string MutedBrush = "IconOffBrush";
    public const string DangerBrush = "IconAccentBrush";
}
