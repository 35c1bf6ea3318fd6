/*
 * Cross-checks subdivision lines from several sources and writes one finding per line key. Each
 * SourceGroup holds segments in ByKey under the lot key plus '|' plus the line label, filled
 * through AddSegment. CompareSegments first renames keys in the imported and shared AutoCAD groups
 * to matching keys from the subdivision entry group where the merged-lot pattern applies. It then
 * walks the sorted union of entry, imported and shared keys, looks each one up in all five groups,
 * and reports either a missing line or whether bearing and distance agree. The manual and
 * generated groups add no keys to that walk.
 */
using Localization;
using GalriNor.Core.Models;

namespace CloudSync2;

public sealed class ReportValidator
{
    /// <summary>
    /// This changes importedAutoCadResult and sharedAutoCadResult in place through the renaming.
    /// The renaming must run before the key union; otherwise a drawing key and its entry
    /// counterpart would be reported as two lines, each missing from one side.
    /// </summary>
    public void CompareSegments(SourceGroup manualSubdivisionResult, SourceGroup generatedSubdivisionResult, SourceGroup subdivisionEntryResult, SourceGroup importedAutoCadResult, SourceGroup sharedAutoCadResult, List<Finding> results)
    {
        EnsureMergedDrawingSegments(subdivisionEntryResult, importedAutoCadResult);
        EnsureMergedDrawingSegments(subdivisionEntryResult, sharedAutoCadResult);

        HashSet<string> allKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddKeys(allKeys, subdivisionEntryResult);
        AddKeys(allKeys, importedAutoCadResult);
        AddKeys(allKeys, sharedAutoCadResult);

        // Sorting case-insensitively gives the findings a stable order.
        foreach (string key in allKeys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            LineSegment? manualLine = GetSegment(manualSubdivisionResult, key);
            LineSegment? generatedLine = GetSegment(generatedSubdivisionResult, key);
            LineSegment? entryLine = GetSegment(subdivisionEntryResult, key);
            LineSegment? importedLine = GetSegment(importedAutoCadResult, key);
            LineSegment? sharedLine = GetSegment(sharedAutoCadResult, key);
            string drawingSource = ResolveSource(key, manualSubdivisionResult, generatedSubdivisionResult);
            // Track availability means the group has any segments at all. A group with segments
            // but not this key therefore shows as a track that lacks the line.
            string track = ResolveTrack(manualLine, generatedLine, manualSubdivisionResult.TotalSegments > 0, generatedSubdivisionResult.TotalSegments > 0);
            string reportStatus = ResolveReportStatus(importedLine, sharedLine);
            // The key is split at the first '|': 'L1|7' gives lot key 'L1' and label '7'. A key
            // with no '|' is all lot key, and a trailing '|' leaves the label empty.
            int separatorIndex = key.IndexOf('|', StringComparison.Ordinal);
            string lotKey = separatorIndex >= 0 ? key.Substring(0, separatorIndex) : key;
            string lineLabel = separatorIndex < 0 || separatorIndex >= key.Length - 1 ? string.Empty : key.Substring(separatorIndex + 1);
            string parcel = ParcelNormalizer.ExpandParcelPrefix(lotKey);

            // A line is compared only if the entry, imported and shared groups all hold it;
            // otherwise one warning is written and the key is skipped. Absence from the manual or
            // generated group does not count here.
            if (entryLine == null || importedLine == null || sharedLine == null)
            {
                results.Add(new Finding
                {
                    Severity = VerificationSeverityValues.Warning,
                    Category = VerificationCategoryValues.AutoCadLineCompare,
                    Parcel = parcel,
                    Layer = entryLine?.Layer ?? manualLine?.Layer ?? generatedLine?.Layer ?? string.Empty,
                    Handle = entryLine?.Handle ?? manualLine?.Handle ?? generatedLine?.Handle ?? string.Empty,
                    Message = "A verification line is missing from one track or from the shared bearing/distance record layer.",
                    ExpectedValue = "Line " + lineLabel,
                    DrawingSource = drawingSource,
                    DrawingStatus = track,
                    ReportStatus = reportStatus,
                    Recommendation = "Compare both drawing tracks and confirm that every subdivision line was transferred to the shared bearing/distance AutoCAD record layer."
                });
                continue;
            }

            // In these helpers a missing manual or generated line counts as a match. With neither
            // present, allMatch is true whenever the three required lines exist.
            bool tracksMatch = IsGeometryMatch(manualLine, generatedLine);
            bool manualTrackMatches = IsModelGeometryMatch(manualLine, importedLine, sharedLine);
            bool generatedTrackMatches = IsModelGeometryMatch(generatedLine, importedLine, sharedLine);
            bool allMatch = tracksMatch & manualTrackMatches & generatedTrackMatches;

            results.Add(new Finding
            {
                Severity = allMatch ? VerificationSeverityValues.Ok : VerificationSeverityValues.Warning,
                Category = VerificationCategoryValues.AutoCadLineCompare,
                Parcel = parcel,
                Message = GetMessage(drawingSource, allMatch),
                DrawingSource = drawingSource,
                ExpectedValue = "Line " + lineLabel + " / " + track + ", AutoCAD import " + importedLine.Bearing + " " + ParcelNormalizer.FormatDecimal(importedLine.Distance) + StringTable.GetString17893() + sharedLine.Bearing + " " + ParcelNormalizer.FormatDecimal(sharedLine.Distance),
                DrawingStatus = track,
                ReportStatus = reportStatus,
                Layer = entryLine.Layer,
                Handle = entryLine.Handle,
                Recommendation = allMatch
                    ? "No recommendation is needed for this line."
                    : "Update the drawing tracks or the shared bearing/distance AutoCAD records until every matching line agrees before generating the survey report."
            });
        }
    }

    /// <summary>
    /// Segments without a lot key or line label are skipped. The count rises only the first time a
    /// key is seen, so a repeated lot/line pair replaces the stored segment without raising
    /// TotalSegments. Paths are recorded unless blank or equal to the GetString17894 text.
    /// </summary>
    public static void AddSegment(SourceGroup result, LineSegment segment)
    {
        if (string.IsNullOrWhiteSpace(segment.LotKey) || string.IsNullOrWhiteSpace(segment.LineLabel))
        {
            return;
        }

        string key = segment.LotKey + "|" + segment.LineLabel;
        bool isNewKey = !result.ByKey.ContainsKey(key);
        result.ByKey[key] = segment;
        if (isNewKey)
        {
            result.TotalSegments++;
        }

        if (!string.IsNullOrWhiteSpace(segment.SourcePath) && segment.SourcePath != StringTable.GetString17894())
        {
            result.SourceFiles.Add(segment.SourcePath);
        }
    }

    /// <summary>
    /// Gives the labels of the tracks holding at least one segment, manual first, or an empty list
    /// when neither does.
    /// </summary>
    public static List<string> SourcesWithSegments(SourceGroup manualSubdivisionResult, SourceGroup generatedSubdivisionResult)
    {
        List<string> sources = new List<string>();
        if (manualSubdivisionResult.TotalSegments > 0)
        {
            sources.Add(DrawingSourceValues.Manual);
        }

        if (generatedSubdivisionResult.TotalSegments > 0)
        {
            sources.Add(StringTable.GetString17895());
        }

        return sources;
    }

    /// <summary>
    /// Renames are collected over a snapshot of keys and applied afterwards. If the target key
    /// already exists in the drawing group, the old entry is removed and not re-added, so that
    /// segment is dropped.
    /// </summary>
    private static void EnsureMergedDrawingSegments(SourceGroup referenceResult, SourceGroup drawingResult)
    {
        if (referenceResult.ByKey.Count == 0 || drawingResult.ByKey.Count == 0)
        {
            return;
        }

        List<KeyValuePair<string, string>> renamedKeys = new List<KeyValuePair<string, string>>();
        foreach (string drawingKey in drawingResult.ByKey.Keys.ToList())
        {
            if (TryFindMergedGeneratedKey(drawingKey, referenceResult, out string referenceKey))
            {
                renamedKeys.Add(new KeyValuePair<string, string>(drawingKey, referenceKey));
            }
        }

        foreach (KeyValuePair<string, string> renamedKey in renamedKeys)
        {
            if (!drawingResult.ByKey.TryGetValue(renamedKey.Key, out LineSegment? segment))
            {
                continue;
            }

            drawingResult.ByKey.Remove(renamedKey.Key);
            if (!drawingResult.ByKey.ContainsKey(renamedKey.Value))
            {
                // The rebuilt segment takes its lot key and label from the new key, falling back
                // to the old values when the new key has no '|' or ends with one.
                int separatorIndex = renamedKey.Value.IndexOf('|', StringComparison.Ordinal);
                drawingResult.ByKey[renamedKey.Value] = new LineSegment
                {
                    Source = segment.Source,
                    SourcePath = segment.SourcePath,
                    LotKey = separatorIndex >= 0 ? renamedKey.Value.Substring(0, separatorIndex) : segment.LotKey,
                    LineLabel = separatorIndex >= 0 && separatorIndex < renamedKey.Value.Length - 1 ? renamedKey.Value.Substring(separatorIndex + 1) : segment.LineLabel,
                    Bearing = segment.Bearing,
                    Distance = segment.Distance,
                    RawDistance = segment.RawDistance
                };
            }
        }
    }

    /// <summary>
    /// This handles only a drawing key that is absent from the reference group and whose lot key
    /// starts with the GetString17866 text and has no hyphen. Digits come from ExtractGroupValue
    /// with "9". The first candidate key, with the same label, that the reference group holds is
    /// returned.
    /// </summary>
    private static bool TryFindMergedGeneratedKey(string drawingKey, SourceGroup referenceResult, out string referenceKey)
    {
        referenceKey = string.Empty;
        if (string.IsNullOrWhiteSpace(drawingKey) || referenceResult.ByKey.ContainsKey(drawingKey))
        {
            return false;
        }

        int separatorIndex = drawingKey.IndexOf('|', StringComparison.Ordinal);
        // Index 0 means an empty lot key and the last index an empty label, so '|7' and 'L1|' are
        // both rejected.
        if (separatorIndex <= 0 || separatorIndex >= drawingKey.Length - 1)
        {
            return false;
        }

        string drawingLotKey = drawingKey.Substring(0, separatorIndex);
        if (!drawingLotKey.StartsWith(StringTable.GetString17866(), StringComparison.OrdinalIgnoreCase) || drawingLotKey.Contains("-", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string lineLabel = drawingKey.Substring(separatorIndex + 1);
        string drawingLotDigits = ParcelNormalizer.ExtractGroupValue(drawingLotKey, "9");
        if (string.IsNullOrWhiteSpace(drawingLotDigits))
        {
            return false;
        }

        foreach (string generatedLotKey in GetMergedGeneratedLotKeys(drawingLotDigits))
        {
            string candidateKey = generatedLotKey + "|" + lineLabel;
            if (referenceResult.ByKey.ContainsKey(candidateKey))
            {
                referenceKey = candidateKey;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Candidates are yielded lazily. The Lot form, built from the normalized digits, comes first
    /// whenever those digits are non-blank. The Block and Parcel forms, built from the raw digits,
    /// follow only when the address line contains the listed spellings. The caller stops at the
    /// first hit, so Lot takes priority.
    /// </summary>
    private static IEnumerable<string> GetMergedGeneratedLotKeys(string lotDigits)
    {
        string normalizedDigits = ParcelNormalizer.NormalizeBlockText(lotDigits);
        if (string.IsNullOrWhiteSpace(normalizedDigits))
        {
            yield break;
        }

        yield return ParcelNormalizer.BuildParcelLabel(true, "Lot", normalizedDigits, null);

        string addressLine = ParcelNormalizer.NormalizeAddressLine(lotDigits);
        if (addressLine.Contains("BLOCK", StringComparison.Ordinal) || addressLine.Contains("Block", StringComparison.Ordinal))
        {
            yield return ParcelNormalizer.BuildParcelLabel(true, "Block", lotDigits, null);
        }

        if (addressLine.Contains("PARCEL", StringComparison.Ordinal) || addressLine.Contains("Parcel", StringComparison.Ordinal) || addressLine.Contains("PCL", StringComparison.Ordinal))
        {
            yield return ParcelNormalizer.BuildParcelLabel(true, "Parcel", lotDigits, null);
        }
    }

    private static void AddKeys(HashSet<string> keys, SourceGroup result)
    {
        foreach (string key in result.ByKey.Keys)
        {
            keys.Add(key);
        }
    }

    /// <summary>
    /// A missing key gives null, which callers read as the line being absent from that group.
    /// </summary>
    private static LineSegment? GetSegment(SourceGroup result, string key)
    {
        result.ByKey.TryGetValue(key, out LineSegment? segment);
        return segment;
    }

    /// <summary>
    /// The labels of the groups holding this exact key are joined with ' + '. The result is empty
    /// when neither group holds it, and GetMessage then shows Drawing.
    /// </summary>
    private static string ResolveSource(string key, SourceGroup manualSubdivisionResult, SourceGroup generatedSubdivisionResult)
    {
        List<string> sources = new List<string>();
        if (manualSubdivisionResult.ByKey.ContainsKey(key))
        {
            sources.Add(DrawingSourceValues.Manual);
        }

        if (generatedSubdivisionResult.ByKey.ContainsKey(key))
        {
            sources.Add(StringTable.GetString17895());
        }

        return sources.Count > 0 ? string.Join(" + ", sources) : string.Empty;
    }

    /// <summary>
    /// The generated status is added when that group has segments or when the manual one was not
    /// added, so the result is never empty. For example, if both groups are empty, only the
    /// generated status appears.
    /// </summary>
    private static string ResolveTrack(LineSegment? manualLine, LineSegment? generatedLine, bool manualTrackAvailable, bool generatedTrackAvailable)
    {
        List<string> tracks = new List<string>();
        if (manualTrackAvailable)
        {
            tracks.Add(GetTrackStatus(DrawingSourceValues.Manual, manualLine));
        }

        if (generatedTrackAvailable || tracks.Count == 0)
        {
            tracks.Add(GetTrackStatus(StringTable.GetString17895(), generatedLine));
        }

        return string.Join(" / ", tracks);
    }

    private static string ResolveReportStatus(LineSegment? importedLine, LineSegment? sharedLine)
    {
        return GetTrackStatus("AutoCAD import", importedLine) + " / " + GetTrackStatus(StringTable.GetString16864(), sharedLine);
    }

    private static string GetTrackStatus(string trackName, LineSegment? line)
    {
        // A null line shows the GetString17778 text in place of bearing and distance.
        return trackName + " " + (line == null ? StringTable.GetString17778() : line.Bearing + " " + ParcelNormalizer.FormatDecimal(line.Distance));
    }

    /// <summary>
    /// A missing side counts as a match. Bearings are compared as equivalent text and distances by
    /// approximate equality.
    /// </summary>
    private static bool IsGeometryMatch(LineSegment? left, LineSegment? right)
    {
        if (left == null || right == null)
        {
            return true;
        }

        return ParcelNormalizer.AreEquivalentText(left.Bearing, right.Bearing) && ParcelNormalizer.AreApproximatelyEqual(left.Distance, right.Distance);
    }

    /// <summary>
    /// A missing track line counts as a match. Otherwise both the imported and shared lines must
    /// exist and each must agree with the track line.
    /// </summary>
    private static bool IsModelGeometryMatch(LineSegment? trackLine, LineSegment? importedLine, LineSegment? sharedLine)
    {
        if (trackLine == null)
        {
            return true;
        }

        return importedLine != null
            && sharedLine != null
            && ParcelNormalizer.AreEquivalentText(trackLine.Bearing, importedLine.Bearing)
            && ParcelNormalizer.AreEquivalentText(trackLine.Bearing, sharedLine.Bearing)
            && ParcelNormalizer.AreApproximatelyEqual(trackLine.Distance, importedLine.Distance)
            && ParcelNormalizer.AreApproximatelyEqual(trackLine.Distance, sharedLine.Distance);
    }

    private static string GetMessage(string source, bool matches)
    {
        string sourceLabel = string.IsNullOrWhiteSpace(source) ? "Drawing" : source;
        if (!matches)
        {
            return "Drawing data, AutoCAD and shared model data do not match for " + sourceLabel + ".";
        }

        return "Drawing data, AutoCAD and shared model data match for " + sourceLabel + ".";
    }
}
