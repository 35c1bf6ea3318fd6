namespace App.Validation;

/// <summary>
/// Styles, text markers and claimant keys of the conformity certification block.
/// </summary>
public static class DrawingLandXmlState
{
    // Styles.
    public const string LayerColor = "White";
    public const string CertificationColor = "ByLayer";
    public const string CertificationLineType = "Continuous";

    // Line breaks: the MText paragraph code, a real newline, an escaped newline typed as text and
    // a stray carriage return.
    public const string DiameterSymbol = "\\P";
    public const string OfficialBeacon = "\n";
    public const string LiteralLineBreak = "\\n";
    public const string FormattedLineBreak = "\r";

    // MText formatting: a value opening with a format group is generated text, not a claimant.
    public const string Generated = "{\\";
    public const string FormattingMarker = "}";

    // Claimant lookup.
    public const string ClaimantMetadataKey = "ClaimantName";
    public const string ClaimantKey = "Claimant";
    public const string Kx = "Owner";
    public const string HookDataMissing = "(no claimant)";
    public const string FeatureAttributeMissing = "-";
    public const string LotClaim = "LOT CLAIM";
    public const string CurveValue = "CURVE";
}
