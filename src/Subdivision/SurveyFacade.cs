using GalriNor.App.Models.Survey;
using TiePoints;

namespace Subdivision;

/// <summary>
/// Bridges the GUI layer to the tie-point store.
/// Provides survey entry discovery, monument name extraction and tie-point lookup.
/// </summary>
public sealed class SurveyFacade
{
    /// <summary>
    /// Each facade owns its own store instance, so separate facades do not share lookups.
    /// </summary>
    private readonly TiePointStore tiePointStore = new TiePointStore(null);

    /// <summary>
    /// Returns the survey entries known to the tie-point store.
    /// </summary>
    public IReadOnlyList<SurveyEntry> GetSurveyEntries()
    {
        return tiePointStore.GetSurveyEntries();
    }

    /// <summary>
    /// Returns monument names contained in the selected survey entry.
    /// </summary>
    public IReadOnlyList<string> GetMonumentNames(SurveyEntry surveyEntry)
    {
        return tiePointStore.GetMonumentNames(surveyEntry);
    }

    /// <summary>
    /// Returns the tie-point selection recorded for a monument of the survey entry.
    /// </summary>
    public SurveyTiePointSelection GetTiePointSelection(SurveyEntry surveyEntry, string monumentName)
    {
        // The store's record is returned as is; whether an unknown monument yields null is up to
        // FindRecord.
        return tiePointStore.FindRecord(surveyEntry, monumentName);
    }
}
