using GalriNor.App.Models;

namespace GalriNor.App.Services;

/// <summary>
/// 描述“短线段标记”命令的执行结果摘要。
/// </summary>
public sealed record MarkShortSegmentsResult(
    string TargetLayer,
    int PolylineCount,
    int MarkedSegmentCount,
    IReadOnlyList<ShortSegmentInfo> ShortSegments,
    bool MarkerLayerCreated);
