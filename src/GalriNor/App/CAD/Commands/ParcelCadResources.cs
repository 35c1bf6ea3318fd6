namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Values that the insert/remove corner command writes: metadata values, label kinds and colours. Display entries answer their own name.
/// </summary>
internal static class ParcelCadResources
{
    /// <summary>
    /// Unlike the colour and style values below, these entries hold their own name, so renaming one
    /// of these constants also changes the value written.
    /// </summary>
    public const string ProcessAreaReminder = nameof(ProcessAreaReminder);
    public const string CornerLabelKindPrimary = nameof(CornerLabelKindPrimary);
    public const string CornerLabelKindSecondary = nameof(CornerLabelKindSecondary);
    /// <summary>
    /// The literal text is written, not the constant's name.
    /// </summary>
    public const string CornerLabelStyle = "ByLayer";
    public const string OperationTypeInsertRemoveCorner = nameof(OperationTypeInsertRemoveCorner);
    public const string SourceModeNative = nameof(SourceModeNative);
    public const string DiagnosticCategoryPolylineEdit = nameof(DiagnosticCategoryPolylineEdit);
    public const string AreaRecalculationAutomaticLocalCache = nameof(AreaRecalculationAutomaticLocalCache);
    public const string AreaRecalculationSidecarMissing = nameof(AreaRecalculationSidecarMissing);
    public const string MetadataNativeStandaloneCad = nameof(MetadataNativeStandaloneCad);
    /// <summary>
    /// Each colour is written as this exact text, number and name together, and a reader comparing
    /// it needs the same string.
    /// </summary>
    public const string CornerLabelColorPrimary = "1 Red";
    public const string CornerLabelColorSecondary = "5 Blue";
    public const string CornerLabelColorSurvey = "3 Green";
    public const string CornerLabelColorDefault = "7 White";
}
