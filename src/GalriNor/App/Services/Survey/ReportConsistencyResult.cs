/*
 * Carries the outcome of comparing report files: a success flag, the paths used, the compared
 * reports, mismatched rows and warnings.
 */
using System.Collections.Generic;
using App.LotAdjustment;

namespace GalriNor.App.Services.Survey;

public sealed record ReportConsistencyResult(
    bool Success,
    string ReportRoot,
    string LogPath,
    string AuthorityPath,
    IReadOnlyList<ReportSourceFile> ComparedReports,
    IReadOnlyList<ComparisonRow> Mismatches,
    IReadOnlyList<string> Warnings);
