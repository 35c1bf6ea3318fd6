using GalriNor.App.CAD.Entities;
using System.Collections.Generic;

namespace TiePoints;

/// <summary>
/// 表の配置位置の情報です。
/// </summary>
/// <param name="HasExistingTable">既存の表が存在するかどうかを指定します。</param>
/// <param name="HeaderAnchor">見出しの挿入位置を指定します。</param>
/// <param name="TieLineAnchor">タイライン表の挿入位置を指定します。</param>
/// <param name="DetailAnchors">名前ごとの明細の挿入位置。</param>
internal sealed record TableAnchors(
    bool HasExistingTable,
    ScPoint? HeaderAnchor,
    ScPoint? TieLineAnchor,
    IReadOnlyDictionary<string, ScPoint> DetailAnchors);
