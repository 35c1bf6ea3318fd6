/*
 * Value records that pair a split line with its two resulting areas, and an offset line with its
 * source chain and strip area.
 */
using GalriNor.App.CAD.Entities;

namespace ParcelImport;

public readonly record struct LineSplit(
    ScPoint LineStart,
    ScPoint LineEnd,
    double CutArea,
    double RemainderArea);

public readonly record struct StripOffset(
    IReadOnlyList<ScPoint> SourceChain,
    IReadOnlyList<ScPoint> OffsetLine,
    double PreviewDistance,
    double StripArea);
