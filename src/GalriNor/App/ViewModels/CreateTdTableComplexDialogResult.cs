namespace GalriNor.App.ViewModels;

/// <summary>
/// Immutable user choice captured by the CREATETDTABLECOMPLEX dialog.
/// </summary>
public sealed record CreateTdTableComplexDialogResult(
    CreateTdTableComplexDialogAction Action,
    string PlotScale,
    string TextFactor,
    bool IncludeArea,
    bool IncludeClaimant,
    bool SeparateTieLineTable,
    bool NoHorizontalLines,
    bool MotherLotNamingBoundary,
    string LinearPrecision,
    string CoordinatePrecision,
    string AngularPrecision,
    string TableLayer,
    string TextStyle,
    string InsertionX,
    string InsertionY);
