using System;
using System.Collections.Generic;
using System.Linq;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace Subdivision
{
    public sealed partial class AdjoiningCleanup
    {
        /// <summary>
        /// The filters and selectors that AdjoiningCleanup passes to its queries, created once and
        /// shared. The selector fields start empty and are filled by the first query that uses them.
        /// </summary>
        private sealed class LambdaCache
        {
            /// <summary>
            /// The methods read no instance state, so this one shared instance serves every caller.
            /// </summary>
            public static readonly LambdaCache Instance = new();

            /// <summary>
            /// Static, so one assignment serves every instance; a null field means that selector
            /// has not been created yet.
            /// </summary>
            public static Func<ScPoint, double>? PointValueSelectorFour;
            public static Func<ScPoint, double>? PointValueSelectorFive;
            public static Func<ScPoint, double>? PointValueSelectorSix;
            public static Func<ScPoint, double>? PointValueSelectorSeven;
            public static Func<ScPoint, double>? PointValueSelectorEight;
            public static Func<ScPoint, double>? PointValueSelectorNine;
            public static Func<ScPoint, double>? PointValueSelectorTen;
            public static Func<KeyValuePair<string, Dictionary<string, object>>, string>? ahde;
            public static Func<KeyValuePair<string, Dictionary<string, object>>, Dictionary<string, object>>? SectionValueSelector;
            public static Func<KeyValuePair<string, object>, string>? PropertyKeySelectorSecond;
            public static Func<KeyValuePair<string, object>, object>? PropertyValueSelectorSecond;
            public static Func<KeyValuePair<string, object>, string>? PropertyKeySelectorThird;
            public static Func<KeyValuePair<string, object>, object>? PropertyValueSelectorThird;

            // Closed outlines on a boundary layer: the section outline that the steps measure and
            // clip against.
            public bool IsClosedOnNamedLayer(ScPolyline polyline) => polyline.IsClosed && IsBoundaryLayer(polyline.LayerName);

            /// <summary>
            /// Same test as IsClosedOnNamedLayer; the copies are separate methods, so a change to
            /// one does not reach the others.
            /// </summary>
            public bool IsClosedOnNamedLayerAlt(ScPolyline polyline) => polyline.IsClosed && IsBoundaryLayer(polyline.LayerName);

            public bool IsClosedOnNamedLayerFourth(ScPolyline polyline) => polyline.IsClosed && IsBoundaryLayer(polyline.LayerName);

            // Closed outlines on a numbered (lot) layer.
            public bool IsClosedOnNumberedLayer(ScPolyline polyline) => polyline.IsClosed && IsLayerNumbered(polyline.LayerName);

            /// <summary>
            /// Same test as IsClosedOnNumberedLayer; each copy must be changed on its own.
            /// </summary>
            public bool IsClosedOnNumberedLayerAlt(ScPolyline polyline) => polyline.IsClosed && IsLayerNumbered(polyline.LayerName);

            public bool IsClosedOnNumberedLayerThird(ScPolyline polyline) => polyline.IsClosed && IsLayerNumbered(polyline.LayerName);

            public bool IsClosedOnNumberedLayerFourth(ScPolyline polyline) => polyline.IsClosed && IsLayerNumbered(polyline.LayerName);

            // Closed outlines on a section (survey) layer.
            public bool IsClosedSurveyLayerPolyline(ScPolyline polyline) => polyline.IsClosed && IsSectionLayer(polyline.LayerName);

            public bool IsClosedSurveyLayerPolylineAgain(ScPolyline polyline) => polyline.IsClosed && IsSectionLayer(polyline.LayerName);

            public bool IsClosedSheetLayerPolyline(ScPolyline polyline) => polyline.IsClosed && IsSheetLayer(polyline.LayerName);

            public bool HasSheetLayer(ScEntity entity) => IsSheetLayer(entity.LayerName);

            public string GetLayerName(CadLayer layer) => layer.Name;

            public string GetLayerNameText(CadLayer layer) => layer.Name;

            public double PassThroughDouble(double value) => value;

            public double GetPreciseXCopyB(ScPoint point) => point.PreciseX;

            public double GetPreciseYCopyC(ScPoint point) => point.PreciseY;

            public double GetPreciseZCopyC(ScPoint point) => point.PreciseZ;

            public double GetPreciseXCopyD(ScPoint point) => point.PreciseX;

            public double GetPreciseYCopyD(ScPoint point) => point.PreciseY;

            public double GetPreciseXCopyE(ScPoint point) => point.PreciseX;

            public double GetPreciseYCopyE(ScPoint point) => point.PreciseY;

            public string GetEntryKey(KeyValuePair<string, Dictionary<string, object>> entry) => entry.Key;

            public Dictionary<string, object> GetEntryValue(KeyValuePair<string, Dictionary<string, object>> entry) => entry.Value;

            public string GetEntryKeyAlt(KeyValuePair<string, object> entry) => entry.Key;

            public object GetEntryValueAlt(KeyValuePair<string, object> entry) => entry.Value;

            public string GetEntryKeyAltTwo(KeyValuePair<string, object> entry) => entry.Key;

            public object GetEntryValueAltTwo(KeyValuePair<string, object> entry) => entry.Value;
        }

        /// <summary>
        /// Points where the circle of the given centre and radius crosses each segment, produced
        /// as the result is enumerated. A segment that only touches the circle gives one point.
        /// </summary>
        private sealed class SegmentCircleIntersections : IEnumerable<ScPoint>
        {
            /// <summary>
            /// The argument is not stored; the points depend only on Center, Radius and Segments.
            /// </summary>
            public SegmentCircleIntersections(int state)
            {
            }

            public ScPoint Center { get; set; }

            public double Radius { get; set; }

            public IReadOnlyList<LineSegment> Segments { get; set; } = Array.Empty<LineSegment>();

            /// <summary>
            /// Points are recomputed on every enumeration, so changing Segments, Center or Radius
            /// between enumerations changes the result.
            /// </summary>
            public IEnumerator<ScPoint> GetEnumerator()
            {
                foreach (var segment in Segments)
                {
                    // Points on the segment are Start + t·(dx, dy); putting that into |P −
                    // Center|² = Radius² gives a·t² + b·t + c = 0 with the coefficients below.
                    double dx = segment.End.PreciseX - segment.Start.PreciseX;
                    double dy = segment.End.PreciseY - segment.Start.PreciseY;
                    double fx = segment.Start.PreciseX - Center.PreciseX;
                    double fy = segment.Start.PreciseY - Center.PreciseY;
                    double a = dx * dx + dy * dy;
                    // a is the squared length, so segments shorter than 1e-6 are skipped; this
                    // also keeps 2a away from zero in the divisions below.
                    if (a <= 1e-12)
                    {
                        continue;
                    }

                    double b = 2.0 * (fx * dx + fy * dy);
                    double c = fx * fx + fy * fy - Radius * Radius;
                    double discriminant = b * b - 4.0 * a * c;
                    // A negative discriminant means the whole line misses the circle.
                    if (discriminant < 0.0)
                    {
                        continue;
                    }

                    // Example: segment (0,0)–(10,0), centre (5,0), radius 3: a = 100, b = −100, c
                    // = 16, discriminant 3600, root 60, t1 = 0.2 gives (2,0), t2 = 0.8 gives
                    // (8,0).
                    double root = Math.Sqrt(discriminant);
                    double t1 = (-b - root) / (2.0 * a);
                    double t2 = (-b + root) / (2.0 * a);
                    // Only 0 ≤ t ≤ 1 lies on the segment, endpoints included; t1 ≤ t2, so the
                    // point nearer Start is yielded first.
                    if (t1 >= 0.0 && t1 <= 1.0)
                    {
                        // Z is taken from Start, not interpolated along the segment.
                        yield return new ScPoint(segment.Start.PreciseX + t1 * dx, segment.Start.PreciseY + t1 * dy, segment.Start.PreciseZ);
                    }

                    // With root 0 both roots coincide at a tangent point, so the second is skipped
                    // to avoid yielding the same point twice.
                    if (root > 0.0 && t2 >= 0.0 && t2 <= 1.0)
                    {
                        yield return new ScPoint(segment.Start.PreciseX + t2 * dx, segment.Start.PreciseY + t2 * dy, segment.Start.PreciseZ);
                    }
                }
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }

        private sealed class CircleCenterDistance
        {
            public ScCircle Circle { get; set; } = null!;

            // The polar angle of the point about the circle's centre, in degrees.
            public double PolarAngleAboutCenter(ScPoint point) => AngleBetween(Circle.Center, point);
        }

        private sealed class ArcContainsFilter
        {
            public ScArc Arc { get; set; } = null!;

            /// <summary>
            /// Only the point's angle about the centre is tested against the sweep; its distance
            /// from the centre is not, so any point in the arc's angular wedge passes.
            /// </summary>
            public bool ArcContainsPoint(ScPoint point) =>
                IsAngleWithinSweep(AngleBetween(Arc.Center, point), Arc.StartAngleDegrees, Arc.SweepAngleDegrees);
        }

        private sealed class EntityLayerFilter
        {
            public bool PreserveFrozenLayers { get; set; }

            public bool IncludeUnmatched { get; set; }

            /// <summary>
            /// Names compare case-insensitively through this set's comparer; a replacement set
            /// built without StringComparer.OrdinalIgnoreCase makes layer matching case-sensitive.
            /// </summary>
            public HashSet<string> ExcludedLayers { get; set; } = new(StringComparer.OrdinalIgnoreCase);

            public CadImport.CadDrawing Drawing { get; set; } = null!;

            /// <summary>
            /// True for the layers that ShouldKeepLayer would not keep.
            /// </summary>
            public bool IsNotExcludedLayer(string layerName) => !ShouldKeepLayer(layerName, PreserveFrozenLayers, IncludeUnmatched, ExcludedLayers);

            /// <summary>
            /// Scans every entity in the drawing for each layer tested, comparing names
            /// case-insensitively.
            /// </summary>
            public bool HasNoEntityOnLayer(string layerName) => !Drawing.Entities.Any(entity => entity.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase));
        }

        private sealed class LayerSetFilter
        {
            public HashSet<string> Layers { get; set; } = new(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Case-insensitive only through the set's comparer; a set assigned with another
            /// comparer changes that.
            /// </summary>
            public bool LayerInSet(ScEntity entity) => Layers.Contains(entity.LayerName);
        }

        private sealed class LayerNameFilter
        {
            public string LayerName { get; set; } = string.Empty;

            public bool MatchesLayer(ScPolyline polyline) => polyline.LayerName.Equals(LayerName, StringComparison.OrdinalIgnoreCase);
        }

        private sealed class EntityMatchFilter
        {
            public ScEntity Entity { get; set; } = null!;

            // A closed outline matches when it has the entity's vertices, in order, within 0.001.
            public bool MatchesEntity(ScPolyline polyline)
            {
                // A non-polyline entity, an open candidate or a different vertex count never
                // matches. Vertices are compared index by index, so the same outline reversed or
                // started at another vertex does not match.
                if (Entity is not ScPolyline source || !polyline.IsClosed || source.Vertices.Count != polyline.Vertices.Count)
                {
                    return false;
                }

                for (int i = 0; i < source.Vertices.Count; i++)
                {
                    // A distance of exactly 0.001 still matches.
                    if (ScPoint.PreciseDistance(source.Vertices[i], polyline.Vertices[i]) > 0.001)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        private sealed class InsertionPointLabelFilter
        {
            public ScText Text { get; set; } = null!;

            /// <summary>
            /// A label belongs to the outline that contains its insertion point.
            /// </summary>
            public bool InsertionPointInPolyline(ScPolyline polyline) => IsPointInPolygon(Text.InsertionPoint, polyline.Vertices);
        }

        private sealed class PolylineVertexHitTest
        {
            public ScPolyline Polyline { get; set; } = null!;

            /// <summary>
            /// Tests whether the point lies inside the outline, not whether it is one of its
            /// vertices.
            /// </summary>
            public bool ContainsVertex(ScPoint point) => IsPointInPolygon(point, Polyline.Vertices);

            public bool ContainsVertexAlt(ScPoint point) => IsPointInPolygon(point, Polyline.Vertices);
        }

        private sealed class VertexListFilter
        {
            public IReadOnlyList<ScPoint> Vertices { get; set; } = Array.Empty<ScPoint>();

            /// <summary>
            /// Inside-the-polygon test over Vertices, not vertex membership.
            /// </summary>
            public bool IsVertex(ScPoint point) => IsPointInPolygon(point, Vertices);
        }

        private sealed class PolylineEntityFilter
        {
            public ScEntity ahes = null!;

            /// <summary>
            /// Reference equality: a different polyline object with the same vertices does not
            /// match, unlike EntityMatchFilter.
            /// </summary>
            public bool IsPolylineOfEntity(ScPolyline polyline) => ReferenceEquals(polyline, ahes);
        }

        private sealed class VertexOnPolylineFilter
        {
            public ScPolyline ahet = null!;

            /// <summary>
            /// Tests whether the point lies inside ahet's outline, not whether it is one of its
            /// vertices.
            /// </summary>
            public bool IsVertexOfPolyline(ScPoint point) => IsPointInPolygon(point, ahet.Vertices);
        }

        private sealed class VertexOnPolylineAltFilter
        {
            public ScPolyline Polyline = null!;

            public bool IsVertexOfPolylineAlt(ScPoint point) => IsPointInPolygon(point, Polyline.Vertices);
        }

        /// <summary>
        /// Passes the cleanup steps' log lines on to the sheet log, trimmed.
        /// </summary>
        private sealed class TextLinePrinter
        {
            public Action<string> ahea = null!;

            /// <summary>
            /// A null line is passed on as an empty string, so ahea never receives null.
            /// </summary>
            public void WriteTrimmedLine(string line) => ahea(line?.Trim() ?? string.Empty);

            public void WriteTrimmedLineAlt(string line) => ahea(line?.Trim() ?? string.Empty);
        }
    }
}
