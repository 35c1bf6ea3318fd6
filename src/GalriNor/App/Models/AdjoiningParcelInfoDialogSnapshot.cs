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
    string LastAction)
{
    // Keys the dialog reads its starting values under. The plot scale is the primary label the
    // host stores under StringTable.cp() in the legacy settings.
    public static string SurveyNumberKey => nameof(SurveyNumber);

    public static string PlotScaleKey => global::Localization.StringTable.cp();

    public static string IncludeMonumentsKey => "IncludeMonuments";

    public static string SearchCriteriaKey => "SearchCriteria";
}
