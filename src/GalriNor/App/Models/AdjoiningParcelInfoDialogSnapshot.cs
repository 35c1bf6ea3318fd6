namespace GalriNor.App.Models;

/// <summary>
/// Immutable snapshot of Adjoining Parcel Information dialog state.
/// </summary>
public sealed record AdjoiningParcelInfoDialogSnapshot(
    bool AddAdjoiningParcelInformation,
    bool LabelParcelNumberAndArea,
    bool CreateConsolidationBoundary,
    bool LabelCornerNumbers,
    bool AddCornerMonuments,
    bool PerformCleanup,
    string SurveyNumber,
    string PlotScale,
    string SelectionInfo,
    string LotNumber,
    string SelectedLotEntityId,
    string LastAction);
