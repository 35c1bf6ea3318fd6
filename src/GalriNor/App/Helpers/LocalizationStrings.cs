namespace GalriNor.App;

/// <summary>
/// Option words and labels that are not in StringTable. The text itself is not in the source: each
/// entry answers its own name. The option words are constants so command parsers can match them.
/// </summary>
internal static class LocalizationStrings
{
    public const string FallbackTextHeightOption = nameof(FallbackTextHeightOption);
    public const string FallbackTextJustifyOption = nameof(FallbackTextJustifyOption);
    public const string FallbackTextLineSpacingOption = nameof(FallbackTextLineSpacingOption);
    public const string FallbackTextLeftOption = nameof(FallbackTextLeftOption);
    public const string FallbackTextRotationOption = nameof(FallbackTextRotationOption);
    public const string FallbackTextStyleOption = nameof(FallbackTextStyleOption);
    public const string FallbackTextWidthOption = nameof(FallbackTextWidthOption);
    public const string GeodeticCoordinatesRadio = nameof(GeodeticCoordinatesRadio);
    public const string ThvCoordinatesRadio = nameof(ThvCoordinatesRadio);
}
