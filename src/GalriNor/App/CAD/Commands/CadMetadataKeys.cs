namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Keys of the metadata that the corner commands write to the drawing's sidecar data and read back.
/// </summary>
internal static class CadMetadataKeys
{
    /// <summary>
    /// The same values are used both to write keys and to read them back, and they come from
    /// nameof. Renaming a member renames its key, so data written under the old key no longer
    /// matches it.
    /// </summary>
    public const string FeatureType = nameof(FeatureType);
    public const string OperationType = nameof(OperationType);
    public const string SourceMode = nameof(SourceMode);
    public const string DiagnosticCategory = nameof(DiagnosticCategory);
    public const string EditAction = nameof(EditAction);
    public const string EntityId = nameof(EntityId);
    public const string EntityHandle = nameof(EntityHandle);
    public const string LayerName = nameof(LayerName);
    public const string VertexIndex = nameof(VertexIndex);
    public const string VertexCount = nameof(VertexCount);
    public const string AreaSquareMeters = nameof(AreaSquareMeters);
    public const string UpdatedLotLabels = nameof(UpdatedLotLabels);
    public const string UpdatedSurveyBorderLabels = nameof(UpdatedSurveyBorderLabels);
    public const string MovedCornerLabels = nameof(MovedCornerLabels);
    public const string AreaRecalculationStatus = nameof(AreaRecalculationStatus);
    public const string CreatedByApp = nameof(CreatedByApp);
    public const string CreatedAtUtc = nameof(CreatedAtUtc);
    public const string VertexX = nameof(VertexX);
    public const string VertexY = nameof(VertexY);
    public const string MetadataApplicationName = nameof(MetadataApplicationName);
    public const string LotLabelMagnification = nameof(LotLabelMagnification);
    public const string HorizontalScale = nameof(HorizontalScale);
    public const string VerticalExaggeration = nameof(VerticalExaggeration);
}
