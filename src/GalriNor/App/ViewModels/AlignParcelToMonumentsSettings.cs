namespace GalriNor.App.ViewModels;

/// <summary>
/// Sidecar section, keys and alignment mode names that the parcel-to-monument alignment dialog
/// stores and reads back.
/// </summary>
internal static class AlignParcelToMonumentsSettings
{
    public const string LastActionKey = nameof(LastActionKey);
    public const string LastParcelVertexCountKey = nameof(LastParcelVertexCountKey);
    public const string LastSurveyPointCountKey = nameof(LastSurveyPointCountKey);
    public const string LastUsedUtcKey = nameof(LastUsedUtcKey);
    public const string ModeBestFit = nameof(ModeBestFit);
    public const string ModeGridConvergence = nameof(ModeGridConvergence);
    public const string ModeManualRotation = nameof(ModeManualRotation);
    public const string ModeShiftOnly = nameof(ModeShiftOnly);
    public const string RootKey = nameof(RootKey);
    public const string SelectedAlignmentModeKey = nameof(SelectedAlignmentModeKey);
}
