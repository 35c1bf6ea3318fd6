/*
 * Places text labels for closed polylines in a CadDrawing, either by creating new centered text
 * entities or by moving existing texts into their matching polygon. ApplyPolylineLabels reads a
 * code from each qualifying polyline's extended data and from each text string on one layer. It
 * pairs them exactly or by a hyphen-suffix rule, then moves each text to the polygon's area
 * centroid, or to a grid-searched interior point when the centroid falls outside. Texts on two
 * further layers that are linked to the polyline by a handle, or else one nearby text without
 * extended data, are shifted by the same offset. One undo checkpoint is recorded before the first
 * move, and a shared set of ids keeps any associated text from moving twice in a run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadImport;
using Localization;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using Math = System.Math;

namespace Geometry
{
    /// <summary>
    /// Keeps no per-call state besides the label factory; ApplyPolylineLabels keeps all its maps
    /// local, so each call starts fresh.
    /// </summary>
    public sealed class PolylineLabeler
    {
        private readonly LabelFactory labelFactory = new LabelFactory();
        /// <summary>
        /// Closed polylines qualify as label targets only when their layer name is in this set;
        /// matching ignores case, so names differing only in letter case count as the same layer.
        /// </summary>
        private static readonly HashSet<string> labelLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            StringTable.jG(),
            StringTable.jF(),
            StringTable.jq(),
            StringTable.jH(),
            StringTable.jI(),
            StringTable.jJ()
        };
        /// <summary>
        /// Builds one middle-centered text per polyline at the anchor from
        /// PolylineMath.FindLabelAnchor, taking the string from the supplied function, and adds
        /// them all in one undoable step so a single undo removes the batch. Polylines whose string
        /// is null, empty or whitespace get no label and are not counted in the returned total.
        /// </summary>
        public int CreateLabels(CadDrawing aa, IEnumerable<ScPolyline> ab, Func<ScPolyline, string> ac, string ad, float ae, string af)
        {
            var list = new List<ScEntity>();
            foreach (var item in ab)
            {
                var s = ac(item);
                if (string.IsNullOrWhiteSpace(s))
                    continue;

                list.Add(labelFactory.CreateText(
                    aa,
                    PolylineMath.FindLabelAnchor(item),
                    s,
                    new LabelCreationOptions(
                        ad,
                        ae,
                        StringTable.bHx(),
                        TextAttachmentPoint.MiddleCenter,
                        0f,
                        af)));
            }

            // The string passed as the first label option is also embedded in the undo
            // description.
            aa.AddEntitiesWithUndo(list, StringTable.dGQ() + ad + StringTable.dGq());
            return list.Count;
        }
        /// <summary>
        /// Returns the number of primary texts moved; associated texts shifted along with them are
        /// not counted. Every log message goes through a null-conditional call, so passing null
        /// only silences progress output.
        /// </summary>
        public int ApplyPolylineLabels(CadDrawing aa, Action<string>? log = null)
        {
            // If two qualifying polylines carry the same code, the later one in entity order
            // replaces the earlier. Texts are instead grouped in lists, so several texts sharing
            // one code all get moved.
            var polylineMap = new Dictionary<string, ScPolyline>(StringComparer.OrdinalIgnoreCase);
            var textMap = new Dictionary<string, List<ScText>>(StringComparer.OrdinalIgnoreCase);

            log?.Invoke(StringTable.dGR());

            log?.Invoke(StringTable.dGr());
            var polylineCount = 0;
            foreach (var polyline in aa.Entities.OfType<ScPolyline>())
            {
                // Open polylines are skipped because the centroid and inside test below treat the
                // vertex list as a closed ring; qualifying polylines without a code are still
                // counted.
                if (!polyline.IsClosed || !labelLayers.Contains(polyline.LayerName))
                    continue;

                polylineCount++;
                var labelCode = GetPolylineCode(polyline.XData);
                if (!string.IsNullOrWhiteSpace(labelCode))
                {
                    polylineMap[labelCode] = polyline;
                    log?.Invoke(StringTable.dGS() + labelCode + StringTable.dGs() + polyline.LayerName);
                }
            }
            log?.Invoke(StringTable.dGT() + polylineCount + StringTable.dGt());
            log?.Invoke(StringTable.bpN() + polylineMap.Count + StringTable.dGU());

            log?.Invoke(StringTable.dGu());
            var textCount = 0;
            foreach (var text in aa.Entities.OfType<ScText>())
            {
                // Only texts on a single layer are candidates for centering; texts with no
                // extractable code are counted but not grouped.
                if (!text.LayerName.Equals(StringTable.Wz(), StringComparison.OrdinalIgnoreCase))
                    continue;
                textCount++;
                var code = ExtractTextCode(text.TextString);
                if (string.IsNullOrWhiteSpace(code))
                    continue;
                if (!textMap.TryGetValue(code, out var list))
                {
                    list = new List<ScText>();
                    textMap[code] = list;
                }
                list.Add(text);
                log?.Invoke(StringTable.dGV() + code + StringTable.dGv() + text.TextString);
            }
            log?.Invoke(StringTable.dGT() + textCount + StringTable.dGW());
            log?.Invoke(StringTable.bpN() + textMap.Count + StringTable.dGw());

            log?.Invoke(StringTable.dGX());
            var updated = 0;
            var touchedHistory = false;
            var alreadyCenteredTextIds = new HashSet<Guid>();
            foreach (var (code, texts) in textMap)
            {
                // An exact code hit wins; otherwise the first polyline that CodesMatch accepts is
                // taken in the dictionary's enumeration order, so with several base-code
                // candidates the pick depends on that order.
                if (polylineMap.TryGetValue(code, out var polyline))
                {
                    log?.Invoke(StringTable.dGx() + code);
                }
                else
                {
                    polyline = null;
                    foreach (var (polylineCode, candidate) in polylineMap)
                    {
                        if (CodesMatch(code, polylineCode))
                        {
                            log?.Invoke(StringTable.dGY() + code + StringTable.dGy() + polylineCode);
                            polyline = candidate;
                            break;
                        }
                    }
                }
                if (polyline == null)
                {
                    log?.Invoke(StringTable.dGZ() + code);
                    continue;
                }
                // The area centroid of a concave outline can lie outside it, so the point is
                // tested and replaced when needed. The target is computed once per code and shared
                // by every text in the group, so several texts with one code end up on the same
                // point.
                var polygonCenter = ComputeCentroid(polyline);
                if (!IsPointInside(polyline, polygonCenter))
                    polygonCenter = FindInteriorPoint(polyline);
                foreach (var text in texts)
                {
                    // The checkpoint is taken lazily before the first change, so a run that moves
                    // nothing leaves the undo history untouched, and a run that moves many texts
                    // is undone in one step.
                    if (!touchedHistory)
                    {
                        aa.RecordUndoCheckpoint();
                        touchedHistory = true;
                    }

                    // The offset is measured from the position before the move and reused for
                    // associated texts, so they keep their placement relative to this text.
                    var oldPoint = text.InsertionPoint;
                    var deltaX = polygonCenter.PreciseX - oldPoint.PreciseX;
                    var deltaY = polygonCenter.PreciseY - oldPoint.PreciseY;

                    text.SetInsertionPoint(polygonCenter);
                    text.SetAttachmentPoint(TextAttachmentPoint.MiddleCenter);

                    // The text height, floored at 0.001, becomes the search tolerance for nearby
                    // loose texts, so a zero or negative height still gives a positive value.
                    MoveAssociatedTexts(aa, polyline, oldPoint, deltaX, deltaY, Math.Max(text.Height, 0.001), alreadyCenteredTextIds, log);
                    updated++;
                    log?.Invoke(StringTable.dGz() + text.TextString + StringTable.dgA());
                }
            }

            // The drawing is flagged modified only when at least one text moved.
            if (updated > 0)
            {
                aa.MarkDirty();
            }

            log?.Invoke(StringTable.dga() + updated + StringTable.dgB());
            return updated;
        }
        /// <summary>
        /// Shoelace formula: sums cross products of consecutive vertices, wrapping the last back to
        /// the first. For the square (0,0),(2,0),(2,2),(0,2) the crosses are 0,4,4,0, so area is 4,
        /// cx = 24/(6*4) = 1 and cy = 1. Clockwise order makes area negative, but the sign cancels
        /// in the division.
        /// </summary>
        private static ScPoint ComputeCentroid(ScPolyline polyline)
        {
            // With fewer than three vertices the origin is returned; the inside test then fails
            // for such shapes, and the interior search ends at the bounding-box centre.
            if (polyline.Vertices.Count < 3)
                return new ScPoint(0, 0, 0);
            double area = 0;
            double cx = 0;
            double cy = 0;
            int n = polyline.Vertices.Count;
            for (int i = 0; i < n; i++)
            {
                var p1 = polyline.Vertices[i];
                var p2 = polyline.Vertices[(i + 1) % n];
                double cross = p1.PreciseX * p2.PreciseY - p2.PreciseX * p1.PreciseY;
                area += cross;
                cx += (p1.PreciseX + p2.PreciseX) * cross;
                cy += (p1.PreciseY + p2.PreciseY) * cross;
            }
            area *= 0.5;
            // A near-zero area, from collinear or self-cancelling outlines, would blow up the
            // division below, so the bounding-box centre is used instead.
            if (Math.Abs(area) < 1e-10)
                return BoundingBoxCenter(polyline);

            cx /= 6 * area;
            cy /= 6 * area;

            // Extreme coordinates can still overflow to infinity or NaN, and the box centre is the
            // fallback then too.
            if (double.IsNaN(cx) || double.IsInfinity(cx) ||
                double.IsNaN(cy) || double.IsInfinity(cy))
            {
                return BoundingBoxCenter(polyline);
            }

            return new ScPoint(cx, cy, 0);
        }
        /// <summary>
        /// Tries the bounding-box centre, then square rings of radius 1 to 5 around it on a grid
        /// whose cells are a tenth of the box width and height, so the outermost ring reaches the
        /// box edges. Ring r holds 8r cells, 120 candidates in all, tested by increasing dx then
        /// dy; the first inside point wins, else the centre is returned.
        /// </summary>
        private static ScPoint FindInteriorPoint(ScPolyline polyline)
        {
            var bounds = GetBounds(polyline);
            var minX = bounds.MinX;
            var minY = bounds.MinY;
            var maxX = bounds.MaxX;
            var maxY = bounds.MaxY;

            var gridWidth = maxX - minX;
            var gridHeight = maxY - minY;
            var stepX = gridWidth / 10.0;
            var stepY = gridHeight / 10.0;

            var start = new ScPoint((minX + maxX) / 2, (minY + maxY) / 2, 0);
            if (IsPointInside(polyline, start))
                return start;

            for (int radius = 1; radius <= 5; radius++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                {
                    for (int dy = -radius; dy <= radius; dy++)
                    {
                        // Only cells on the ring's border are tested; inner cells were already
                        // tried at smaller radii.
                        if (Math.Abs(dx) == radius || Math.Abs(dy) == radius)
                        {
                            var pt = new ScPoint(
                                start.PreciseX + dx * stepX,
                                start.PreciseY + dy * stepY,
                                0);

                            if (IsPointInside(polyline, pt))
                                return pt;
                        }
                    }
                }
            }

            return start;
        }
        private static ScPoint BoundingBoxCenter(ScPolyline polyline)
        {
            var bounds = GetBounds(polyline);
            var minX = bounds.MinX;
            var minY = bounds.MinY;
            var maxX = bounds.MaxX;
            var maxY = bounds.MaxY;
            return new ScPoint((minX + maxX) / 2, (minY + maxY) / 2, 0);
        }

        /// <summary>
        /// An empty vertex list yields a zero-size box at the origin.
        /// </summary>
        private static (double MinX, double MinY, double MaxX, double MaxY) GetBounds(ScPolyline polyline)
        {
            if (polyline.Vertices.Count == 0)
                return (0, 0, 0, 0);

            double minX = polyline.Vertices[0].PreciseX;
            double minY = polyline.Vertices[0].PreciseY;
            double maxX = minX;
            double maxY = minY;

            foreach (var v in polyline.Vertices.Skip(1))
            {
                minX = Math.Min(minX, v.PreciseX);
                minY = Math.Min(minY, v.PreciseY);
                maxX = Math.Max(maxX, v.PreciseX);
                maxY = Math.Max(maxY, v.PreciseY);
            }

            return (minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Points lying on any edge count as inside; that check runs before the crossing test for
        /// each edge.
        /// </summary>
        private static bool IsPointInside(ScPolyline polyline, ScPoint point)
        {
            if (polyline.Vertices.Count < 3)
                return false;

            // Ray casting algorithm with boundary check
            bool inside = false;
            int n = polyline.Vertices.Count;
            // j starts at the last vertex so the first edge tested is the closing edge back to the
            // first vertex.
            int j = n - 1;

            for (int i = 0; i < n; i++)
            {
                var vi = polyline.Vertices[i];
                var vj = polyline.Vertices[j];

                // Check if point is on the edge
                if (IsPointOnSegment(point, vi, vj))
                    return true;

                // Toggles for each edge that straddles the point's y and crosses the horizontal
                // ray to its right; an odd count means inside. The division runs only when the
                // straddle test holds, so the two y values differ and the divisor is never zero.
                if (((vi.PreciseY > point.PreciseY) != (vj.PreciseY > point.PreciseY)) &&
                    (point.PreciseX < (vj.PreciseX - vi.PreciseX) * (point.PreciseY - vi.PreciseY) / (vj.PreciseY - vi.PreciseY) + vi.PreciseX))
                {
                    inside = !inside;
                }

                j = i;
            }

            return inside;
        }

        /// <summary>
        /// Projects the point onto the segment and accepts it when t lies in [0,1] and the point
        /// sits within 1e-8 of its projection. For segment (0,0)-(10,0), the point (5,0) gives t =
        /// 0.5 and distance 0, so it matches; (12,0) gives t = 1.2 and is rejected.
        /// </summary>
        private static bool IsPointOnSegment(ScPoint point, ScPoint segmentStart, ScPoint segmentEnd)
        {
            var length = ScPoint.PreciseDistance(segmentStart, segmentEnd);
            // A zero-length segment would divide by zero below, so degenerate edges never report a
            // hit.
            if (length < 1e-8)
                return false;

            var t = ((point.PreciseX - segmentStart.PreciseX) * (segmentEnd.PreciseX - segmentStart.PreciseX) +
                     (point.PreciseY - segmentStart.PreciseY) * (segmentEnd.PreciseY - segmentStart.PreciseY)) / (length * length);

            if (t < 0 || t > 1)
                return false;

            var projectionX = segmentStart.PreciseX + t * (segmentEnd.PreciseX - segmentStart.PreciseX);
            var projectionY = segmentStart.PreciseY + t * (segmentEnd.PreciseY - segmentStart.PreciseY);

            var dx = projectionX - point.PreciseX;
            var dy = projectionY - point.PreciseY;
            var distance = Math.Sqrt(dx * dx + dy * dy);

            return distance < 1e-8;
        }
        /// <summary>
        /// Beyond an exact case-insensitive match, two codes pair when they share the part before
        /// the first hyphen and exactly one of them has a suffix. So "12" matches "12-3" in either
        /// direction, but "12-1" and "12-2" do not, since both carry suffixes.
        /// </summary>
        private static bool CodesMatch(string textCode, string polylineCode)
        {
            if (string.Equals(textCode, polylineCode, StringComparison.OrdinalIgnoreCase))
                return true;

            string textBaseCode = GetBaseCode(textCode);
            string polylineBaseCode = GetBaseCode(polylineCode);

            if (string.IsNullOrWhiteSpace(textBaseCode) || string.IsNullOrWhiteSpace(polylineBaseCode))
                return false;

            if (!string.Equals(textBaseCode, polylineBaseCode, StringComparison.OrdinalIgnoreCase))
                return false;

            return textCode.Length == textBaseCode.Length && polylineCode.Length > polylineBaseCode.Length ||
                   polylineCode.Length == polylineBaseCode.Length && textCode.Length > textBaseCode.Length;
        }

        /// <summary>
        /// A hyphen at position 0, or none at all, leaves the whole code as its base, so "-5" is
        /// its own base and counts as having no suffix.
        /// </summary>
        private static string GetBaseCode(string code)
        {
            if (string.IsNullOrEmpty(code))
                return string.Empty;

            var hyphenIndex = code.IndexOf('-', StringComparison.Ordinal);
            if (hyphenIndex <= 0)
                return code;

            return code.Substring(0, hyphenIndex);
        }

        /// <summary>
        /// Reads extended data only when its application name matches: the code is the 1000 string
        /// item at position 2, otherwise the first non-empty 1000 string that starts with a digit
        /// or contains a hyphen. An empty result makes the caller skip the polyline.
        /// </summary>
        private static string GetPolylineCode(CadXData xdata)
        {
            if (!xdata.ApplicationName.Equals(StringTable.bLc(), StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            // Only the item at index 2 can satisfy the test below; an item there with another code
            // falls through to the heuristic scan.
            for (var index = 0; index < xdata.Items.Count; index++)
            {
                var item = xdata.Items[index];
                // LISP: (cdr (assoc 1000 (cdr xd))) 위치 매칭.
                if (item.Code == 1000 && index == 2)
                {
                    return item.StringValue ?? string.Empty;
                }
            }

            foreach (var item in xdata.Items)
            {
                if (item.Code != 1000)
                    continue;
                var value = item.StringValue ?? string.Empty;
                if (string.IsNullOrEmpty(value))
                    continue;
                if (char.IsDigit(value[0]) || value.Contains('-', StringComparison.Ordinal))
                    return value;
            }

            return string.Empty;
        }
        /// <summary>
        /// Each of the two layers is handled independently with the same offset as the centered
        /// text.
        /// </summary>
        private static void MoveAssociatedTexts(CadDrawing doc, ScPolyline polyline, ScPoint oldPoint, double deltaX, double deltaY, double textHeight, HashSet<Guid> alreadyCenteredTextIds, Action<string>? log)
        {
            MoveAssociatedTextsOnLayer(doc, polyline, StringTable.hT(), oldPoint, deltaX, deltaY, textHeight, alreadyCenteredTextIds, log);
            MoveAssociatedTextsOnLayer(doc, polyline, StringTable.jC(), oldPoint, deltaX, deltaY, textHeight, alreadyCenteredTextIds, log);
        }

        /// <summary>
        /// Handle-linked texts take precedence: when any exist on the layer, all of them move and
        /// the proximity search is skipped; otherwise at most one loose text, the nearest, moves.
        /// </summary>
        private static void MoveAssociatedTextsOnLayer(CadDrawing doc, ScPolyline polyline, string layerName, ScPoint oldPoint, double deltaX, double deltaY, double tolerance, HashSet<Guid> alreadyCenteredTextIds, Action<string>? log)
        {
            var xdataTexts = FindLinkedTexts(doc, polyline, layerName);
            if (xdataTexts.Count > 0)
            {
                foreach (var text in xdataTexts)
                {
                    MoveText(text, deltaX, deltaY, alreadyCenteredTextIds, log);
                }
                return;
            }
            var looseText = FindNearestLooseText(doc, layerName, oldPoint, tolerance);
            if (looseText != null)
            {
                MoveText(looseText, deltaX, deltaY, alreadyCenteredTextIds, log);
            }
        }
        /// <summary>
        /// A text counts as linked when its extended data has the same application name and a 1005
        /// item whose trimmed value equals the polyline's handle, ignoring case.
        /// </summary>
        private static List<ScText> FindLinkedTexts(CadDrawing doc, ScPolyline polyline, string layerName)
        {
            var handle = polyline.EnsureHandle();
            return doc.Entities
                .OfType<ScText>()
                .Where(text =>
                    text.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase) &&
                    text.XData.ApplicationName.Equals(StringTable.bLc(), StringComparison.OrdinalIgnoreCase) &&
                    text.XData.Items.Any(item => item.Code == 1005 &&
                        string.Equals(item.StringValue?.Trim(), handle, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }
        /// <summary>
        /// Considers only texts with no extended data items within max(tolerance*8, 5) of the old
        /// position. A height of 2.5 gives a radius of 20; a height of 0.3 gives 2.4, so the floor
        /// of 5 applies.
        /// </summary>
        private static ScText? FindNearestLooseText(CadDrawing doc, string layerName, ScPoint oldPoint, double tolerance)
        {
            return doc.Entities
                .OfType<ScText>()
                .Where(text => text.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase) &&
                    text.XData.Items.Count == 0)
                .Select(text => new { Text = text, Distance = ScPoint.PreciseDistance(text.InsertionPoint, oldPoint) })
                .Where(x => x.Distance <= Math.Max(tolerance * 8, 5))
                .OrderBy(x => x.Distance)
                .Select(x => x.Text)
                .FirstOrDefault();
        }
        /// <summary>
        /// The id set spans the whole ApplyPolylineLabels run, so a text reached from several
        /// centered texts or layers is shifted only by the first offset.
        /// </summary>
        private static void MoveText(ScText text, double deltaX, double deltaY, HashSet<Guid> alreadyCenteredTextIds, Action<string>? log)
        {
            if (alreadyCenteredTextIds.Contains(text.Id))
                return;
            text.Translate(deltaX, deltaY);
            alreadyCenteredTextIds.Add(text.Id);
            log?.Invoke(StringTable.dgb() + text.LayerName + StringTable.dgC() + text.TextString + StringTable.dgc());
        }

        /// <summary>
        /// When the string starts with the StringTable prefix, the first four characters are
        /// dropped; the rest is trimmed and cut at the first comma, so "12-3, extra" yields "12-3".
        /// A comma at position 0 is not treated as a separator.
        /// </summary>
        private static string ExtractTextCode(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            string decoded = text;
            if (decoded.StartsWith(StringTable.bta(), StringComparison.OrdinalIgnoreCase))
            {
                decoded = decoded[4..];
            }
            decoded = decoded.Trim();

            var sepIndex = decoded.IndexOf(',', StringComparison.Ordinal);
            if (sepIndex > 0)
            {
                decoded = decoded.Substring(0, sepIndex).Trim();
            }

            return decoded;
        }
    }
}
