namespace GalriNor.App.CAD.Annotation;

/// <summary>
/// Preference keys of the parcel label callout settings.
/// </summary>
internal static class AppPreferenceKeys
{
    public const string UiParcelClickDrawRectangle = nameof(UiParcelClickDrawRectangle);
    public const string UiParcelClickFilletRectangle = nameof(UiParcelClickFilletRectangle);
    public const string UiParcelClickLabelSpacingFactor = nameof(UiParcelClickLabelSpacingFactor);
}
