using GalriNor.App.Services.Parcel;

namespace GalriNor.App.Services.Survey;

/// <summary>
/// SimpleSketch 自動化結果：清理的文字數量與毗鄰地界執行結果。
/// </summary>
public sealed record SimpleSketchAutoPipelineResult(
    int CleanedTextCount,
    AutoSketchAdjoiningExecutionResult AdjoiningResult);
