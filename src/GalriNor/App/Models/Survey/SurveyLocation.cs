namespace GalriNor.App.Models.Survey;

/// <summary>
/// Fixed codes of the location tables.
/// </summary>
public static class SurveyLocation
{
    /// <summary>
    /// The region whose barangays are entered as text (the same code the geographic location
    /// dialog treats as the reference lot).
    /// </summary>
    public const string IndependentBarangayRegionCode = "1300000000";
}
