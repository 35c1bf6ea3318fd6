/*
 * Holds a survey project number and its MunCity value, and formats them as one display string.
 */
using Localization;

namespace Subdivision;

public sealed class SurveyEntry
{
    public SurveyEntry(string surveyProjectNo, string munCity)
    {
        SurveyProjectNo = surveyProjectNo;
        MunCity = munCity;
    }

    public string SurveyProjectNo { get; }

    public string MunCity { get; }

    public override string ToString()
    {
        // A blank MunCity leaves only the project number; otherwise a string-table separator joins
        // both values.
        if (!string.IsNullOrWhiteSpace(MunCity))
        {
            return SurveyProjectNo + StringTable.bEL() + MunCity;
        }

        return SurveyProjectNo;
    }
}
