using GalriNor.App.CAD.Entities;

namespace Subdivision;

/// <summary>区画の辺と、その両端の元インデックス・角番号・ラベル・座標。</summary>
internal readonly record struct EdgeLink(
    int FromRawIndex,
    int ToRawIndex,
    int FromCorner,
    int ToCorner,
    string Label,
    ScPoint Start,
    ScPoint End);
