namespace GalriNor.App.ViewModels;

/// <summary>
/// Texts of the parcel-to-monument alignment dialog and the layer it labels errors on. Each text
/// holds its own name, since the text itself is not in the source.
/// </summary>
internal static class ObjectSelectionText
{
    public const string BasePairMatchedPrefix = nameof(BasePairMatchedPrefix);
    public const string BasePairMatchedTarget = nameof(BasePairMatchedTarget);
    public const string BasePairTableCaption = nameof(BasePairTableCaption);
    public const string CommaSpace = ", ";
    public const string MaxErrorSummary = nameof(MaxErrorSummary);
    public const string NoLegacyParcelVertices = nameof(NoLegacyParcelVertices);
    public const string NoLegacyPoints = nameof(NoLegacyPoints);
    public const string NoMonuments = nameof(NoMonuments);
    public const string ParcelCountSuffix = nameof(ParcelCountSuffix);
    public const string ParcelVerticesSuffix = nameof(ParcelVerticesSuffix);
    public const string PointsSuffix = nameof(PointsSuffix);
    public const string PrefixParcelVertices = nameof(PrefixParcelVertices);
    public const string PrefixPoints = nameof(PrefixPoints);
    public const string RmsError = nameof(RmsError);
    public const string RmsPrefix = nameof(RmsPrefix);
    public const string RotationReferenceMissing = nameof(RotationReferenceMissing);
    public const string SetupLayerName = nameof(SetupLayerName);
    public const string SurveyCountSuffix = nameof(SurveyCountSuffix);
}
