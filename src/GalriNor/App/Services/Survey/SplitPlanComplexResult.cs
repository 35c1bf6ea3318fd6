namespace GalriNor.App.Services.Survey;

/// <summary>図面分割の結果です。</summary>
public sealed record SplitPlanComplexResult(
    int CreatedCount,
    IReadOnlyList<string> CreatedPaths,
    IReadOnlyList<string> Warnings);
