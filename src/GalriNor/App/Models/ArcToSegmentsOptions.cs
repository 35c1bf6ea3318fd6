namespace GalriNor.App.Models;

/// <summary>Параметры преобразования дуги в сегменты (Arc to Segments).</summary>
public sealed record ArcToSegmentsOptions(
    ArcToSegmentsMode Mode,
    double Value,
    bool PreserveSourceProperties,
    bool EraseSourceArc);
