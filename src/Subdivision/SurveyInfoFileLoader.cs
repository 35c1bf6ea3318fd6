/*
 * Overlays a plain-text "key: value" file onto a baseline survey record: each line splits at its
 * first colon, so "Lot: 3:A" sets "Lot" to "3:A"; later lines win, and lines without a colon or
 * key are skipped.
 */
using System.IO;
using GalriNor.App.Models.Survey;

namespace Subdivision;

public static class SurveyInfoFileLoader
{
    public static SurveyInfoRecord LoadFromFile(string filePath, SurveyInfoRecord baselineRecord)
    {
        var allDictionaries = baselineRecord.ToDictionary(false);
        foreach (var item in File.ReadLines(filePath)) {
            var keyValue = item.Split(':', 2);
            if (keyValue.Length == 2) {
                var key = keyValue[0].Trim();
                if (key.Length != 0) {
                    allDictionaries[key] = keyValue[1].Trim();
                }
            }
        }
        return SurveyInfoRecord.FromDictionary(allDictionaries);
    }
}
