/*
 * Finds and deletes duplicate lines and closed polylines in document order, keyed by a text
 * signature built from layer and rounded geometry. The first entity with a given signature is
 * kept. A later one replaces it as the keeper only when the later one is selected and the kept one
 * is not. All deletions happen after the scan, under one named undo checkpoint, and the counts of
 * removed polylines and lines are returned.
 */
using CadImport;
using Collections;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Survey;

namespace Subdivision;

/// <summary>
/// DeleteDuplicates：刪除重複的線段與封閉 polyline。
///
/// 規則：
/// 1. Line 以「圖層名 + 起點 + 終點」當 key（起終點順序不同視為不同）。
/// 2. 封閉 polyline 以「圖層名 + 頂點數 + 面積絕對值」當 key；開放 polyline 與其他實體不比對。
/// 3. 座標與面積以 1e-6 為單位取整，平抑浮點誤差。
/// 4. 先遇到者保留、後出現者刪除；若只有後出現者被選取，改為保留被選取者。
/// </summary>
public sealed class DuplicateRemover
{
    /// <summary>取整單位，消除浮點誤差。</summary>
    private const double Epsilon = 1e-6;

    /// <summary>
    /// 跑 DeleteDuplicates，回傳刪除多少重複實體。
    /// </summary>
    public DeleteDuplicatesResult RemoveDuplicates(CadDrawing doc)
    {
        ArgumentNullException.ThrowIfNull(doc);

        // Maps each signature to the entity currently kept for it. A third copy is compared
        // against whichever entity is kept at that point.
        var seen = new Dictionary<string, ScEntity>(StringComparer.Ordinal);
        var erased = new List<ScEntity>();
        var duplicatePolylineCount = 0;
        var duplicateLineCount = 0;

        // 依 doc.Entities 的順序決定哪條是「先遇到」。
        foreach (var entity in doc.Entities.ToList())
        {
            // Entities with no key, such as open polylines and non-line, non-polyline types, are
            // never collected or removed.
            var signature = GetMatchKey(entity);
            if (signature is null)
            {
                continue;
            }

            if (!seen.TryGetValue(signature, out var existing))
            {
                seen[signature] = entity;
                continue;
            }

            ScEntity victim;
            // When both or neither are selected, the later entity is deleted. Swapping the keeper
            // means later copies are compared against the selected one.
            if (entity.IsSelected && !existing.IsSelected)
            {
                // 保留被選取的這條，刪除較早的 existing。
                seen[signature] = entity;
                victim = existing;
            }
            else
            {
                victim = entity;
            }

            erased.Add(victim);

            if (victim is ScPolyline)
            {
                duplicatePolylineCount++;
            }
            else if (victim is ScLine)
            {
                duplicateLineCount++;
            }
        }

        // The checkpoint comes before any removal, so one undo restores all deleted entities.
        // Nothing is recorded or marked dirty when no duplicates were found.
        if (erased.Count > 0)
        {
            doc.RecordNamedUndoCheckpoint("DeleteDuplicates");
            foreach (var victim in erased)
            {
                doc.RemoveEntity(victim);
            }

            doc.MarkDirty();
        }

        return new DeleteDuplicatesResult(
            PolylineCount: duplicatePolylineCount,
            LineCount: duplicateLineCount);
    }

    /// <summary>
    /// 取得比對 key；無法比對的實體回傳 null。
    /// </summary>
    private static string? GetMatchKey(ScEntity entity)
    {
        if (entity is ScLine line)
        {
            // Direction matters: a line from A to B and one from B to A on the same layer get
            // different keys.
            return
                $"L|{entity.LayerName}|{RoundCoordinate(line.Start.X)}|{RoundCoordinate(line.Start.Y)}|{RoundCoordinate(line.End.X)}|{RoundCoordinate(line.End.Y)}";
        }

        if (entity is ScPolyline polyline)
        {
            if (!polyline.IsClosed)
            {
                return null;
            }

            // Vertex positions are not part of the key. Two closed polylines on one layer with the
            // same vertex count and the same rounded absolute area match even if they lie
            // elsewhere. Winding order does not matter, because of Math.Abs.
            return $"P|{entity.LayerName}|{polyline.Vertices.Count}|{RoundCoordinate(Math.Abs(GeometryOps.SignedArea(polyline.Vertices)))}";
        }

        return null;
    }

    /// <summary>以 1e-6 為單位取整，平抑浮點誤差。</summary>
    private static long RoundCoordinate(double value)
    {
        // Example: 1.0000004 / 1e-6 ≈ 1000000.4, which rounds to 1000000. Math.Round's default
        // rounds exact midpoints to even.
        return (long)Math.Round(value / Epsilon);
    }
}
