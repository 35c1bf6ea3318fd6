namespace GalriNor.App.ViewModels;

/// <summary>
/// Keys under which the callout label dialog stores and reads its settings.
/// </summary>
internal static class DxfLabelSettings
{
    /// <summary>
    /// Each key equals its constant's name, so renaming a constant changes the stored key, and
    /// settings saved under the old key are no longer read.
    /// </summary>
    public const string ArrowSize = nameof(ArrowSize);
    public const string AutoDetectPolyline = nameof(AutoDetectPolyline);
    public const string FilletOuterBoundingBox = nameof(FilletOuterBoundingBox);
    public const string LineTypeScale = nameof(LineTypeScale);
    public const string ParcelType = nameof(ParcelType);
    public const string ScaleFactorSetting = nameof(ScaleFactorSetting);
    public const string ShowArea = nameof(ShowArea);
    public const string ShowClaimant = nameof(ShowClaimant);
    public const string ShowParcelNumber = nameof(ShowParcelNumber);
    public const string TwoPersonClaimant = nameof(TwoPersonClaimant);
    public const string UseFilletBoundingBox = nameof(UseFilletBoundingBox);
}
