namespace GalriNor.App.Services.Survey;

/// <summary>
/// Represents TD and ML table naming settings persisted on the CAD file sidecar.
/// </summary>
/// <param name="AreaSettings">Settings used for area naming and schedules.</param>
/// <param name="ClaimantSettings">Settings used for claimant naming and schedules.</param>
/// <param name="TieLineSettings">Settings used for tie-line naming and schedules.</param>
/// <param name="TableSettings">Settings used for general table naming and schedules.</param>
/// <param name="MotherLotNaming">Naming prefix/format used for ML numbering.</param>
/// <param name="CalloutDrawRectangle">Indicates whether TD callouts draw a surrounding rectangle.</param>
/// <param name="CalloutFilletRectangle">Indicates whether TD callouts fillet the surrounding rectangle.</param>
public sealed record TdTableSettings(
    string AreaSettings,
    string ClaimantSettings,
    string TieLineSettings,
    string TableSettings,
    string MotherLotNaming,
    bool CalloutDrawRectangle,
    bool CalloutFilletRectangle);
