/*
 * Static helpers for the adjoining cleanup. They cover point-list geometry (duplicate removal at
 * 1e-6, signed area, corner offsets, line intersection, angle sweeps), layer-name and containment
 * tests that decide which entities count, derivation of sheet bounds, label position and scale
 * text, and reading and writing sidecar key/value sections. The only shared state is the
 * LambdaCache delegate fields, which are assigned on first use and then reused. GetAnchorPoint and
 * IsMostlyInside both work from GetSamplePoints. ResolveScaleText and ComputeLabelPosition read
 * through LookupSidecarValue. WriteSheetMetadata reads a section, overwrites it through
 * FillSheetProperties, then stores it back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using CadImport;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace Subdivision
{
  public sealed partial class AdjoiningCleanup
  {
    /// <summary>
    /// Collapses runs of consecutive points closer than 1e-6 to the first point of the run.
    /// Non-adjacent duplicates are kept. Example: (0,0),(0,0),(1,0),(1,1),(0,0) becomes
    /// (0,0),(1,0),(1,1) once the closing point is dropped below.
    /// </summary>
    private static List<ScPoint> RemoveDuplicatePoints(IReadOnlyList<ScPoint> points)
    {
      List<ScPoint> scPointList = new List<ScPoint>();
      foreach (ScPoint point in points)
      {
        if (scPointList.Count == 0 || ScPoint.PreciseDistance(scPointList[scPointList.Count - 1], point) > 1.0 / 1000000.0)
          scPointList.Add(point);
      }
      // The repeated closing point is dropped only when more than two points remain, so a
      // two-point list whose ends coincide is returned unchanged.
      if (scPointList.Count > 2 && ScPoint.PreciseDistance(scPointList[0], scPointList[scPointList.Count - 1]) <= 1.0 / 1000000.0)
        scPointList.RemoveAt(scPointList.Count - 1);
      return scPointList;
    }

    /// <summary>
    /// Shoelace formula, and the result is signed: counterclockwise order in y-up axes gives a
    /// positive value. Example: (0,0),(1,0),(1,1),(0,1) gives terms 0, 1, 1, 0, so the area is 2/2
    /// = 1. An empty list gives 0.
    /// </summary>
    private static double ComputeArea(IReadOnlyList<ScPoint> points)
    {
      double area = 0.0;
      for (int index = 0; index < points.Count; ++index)
      {
        ScPoint current = points[index];
        // The modulo wraps the last vertex back to the first, so the polygon is closed without
        // repeating the first point.
        ScPoint next = points[(index + 1) % points.Count];
        area += current.PreciseX * next.PreciseY - next.PreciseX * current.PreciseY;
      }
      return area / 2.0;
    }

    /// <summary>
    /// Moves the shared vertex of two segments along the sum of their normals, scaled to exactly
    /// `distance`. With unit normals (0,1) and (1,0) the point moves along (1,1)/√2, so its
    /// distance from each edge is only distance/√2. Z is kept.
    /// </summary>
    private static ScPoint OffsetPoint(
      ScPoint point,
      SegmentWithNormal previous,
      SegmentWithNormal next,
      double distance)
    {
      double normalX = previous.NormalX + next.NormalX;
      double normalY = previous.NormalY + next.NormalY;
      double length = Math.Sqrt(normalX * normalX + normalY * normalY);
      // Opposite normals cancel when the path doubles back on itself. In that case the next
      // segment's normal alone is used, and if that is also zero length the point is returned
      // unmoved.
      if (length <= 1.0 / 1000000.0)
      {
        normalX = next.NormalX;
        normalY = next.NormalY;
        length = Math.Sqrt(normalX * normalX + normalY * normalY);
      }
      return length <= 1.0 / 1000000.0 ? point : new ScPoint(point.PreciseX + normalX / length * distance, point.PreciseY + normalY / length * distance, point.PreciseZ);
    }

    /// <summary>
    /// Intersects the two infinite lines, not the segments, so the point may lie outside both
    /// segments. Example: (0,0)-(2,2) and (0,2)-(2,0) give a denominator of -8 and the point (1,1).
    /// </summary>
    private static bool TryIntersectLines(
      ScPoint firstStart,
      ScPoint firstEnd,
      ScPoint secondStart,
      ScPoint secondEnd,
      out ScPoint intersection)
    {
      double x1 = firstStart.PreciseX;
      double y1 = firstStart.PreciseY;
      double x2 = firstEnd.PreciseX;
      double y2 = firstEnd.PreciseY;
      double x3 = secondStart.PreciseX;
      double y3 = secondStart.PreciseY;
      double x4 = secondEnd.PreciseX;
      double y4 = secondEnd.PreciseY;
      double denominator = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
      // The parallel test uses an absolute 1e-12, not one scaled by segment length. Parallel or
      // coincident lines return false with a default point.
      if (Math.Abs(denominator) <= 1e-12)
      {
        intersection = default(ScPoint);
        return false;
      }
      double x = ((x1 * y2 - y1 * x2) * (x3 - x4) - (x1 - x2) * (x3 * y4 - y3 * x4)) / denominator;
      double y = ((x1 * y2 - y1 * x2) * (y3 - y4) - (y1 - y2) * (x3 * y4 - y3 * x4)) / denominator;
      // The intersection gets the mean Z of all four input points, not a value interpolated along
      // either line.
      double zSum = firstStart.PreciseZ + firstEnd.PreciseZ + secondStart.PreciseZ + secondEnd.PreciseZ;
      intersection = new ScPoint(x, y, zSum / 4.0);
      return true;
    }

    private static bool IsFinitePoint(ScPoint point)
    {
      // NaN and either infinity fail the test on any of the three axes.
      return double.IsFinite(point.PreciseX) && double.IsFinite(point.PreciseY) && double.IsFinite(point.PreciseZ);
    }

    private static bool IsRelevantEntity(ScEntity entity)
    {
      // Block references count whatever their layer. All other entities are matched on layer name
      // only.
      if (entity is ScBlockReference)
        return true;
      // The first name is compared case-sensitively and the rest ignore case. The tests mix exact,
      // substring and prefix matches, and the two grouped names apply only to polylines.
      return entity.LayerName.Equals(StringTable.Cge(), StringComparison.Ordinal) || entity.LayerName.Equals(StringTable.bnZ(), StringComparison.OrdinalIgnoreCase) || entity.LayerName.Equals(StringTable.bbI(), StringComparison.OrdinalIgnoreCase) || entity.LayerName.Equals(StringTable.BfR(), StringComparison.OrdinalIgnoreCase) || entity.LayerName.Equals(StringTable.jH(), StringComparison.OrdinalIgnoreCase) || entity.LayerName.Equals(StringTable.jG(), StringComparison.OrdinalIgnoreCase) || entity.LayerName.Equals(StringTable.jq(), StringComparison.OrdinalIgnoreCase) || entity.LayerName.Equals(StringTable.bPw(), StringComparison.OrdinalIgnoreCase) || entity.LayerName.Equals(StringTable.bbJ(), StringComparison.OrdinalIgnoreCase) || entity.LayerName.Contains(StringTable.auZ(), StringComparison.OrdinalIgnoreCase) || entity.LayerName.StartsWith(StringTable.CachedString12879(), StringComparison.OrdinalIgnoreCase) || entity is ScPolyline && (entity.LayerName.Equals(StringTable.jJ(), StringComparison.OrdinalIgnoreCase) || entity.LayerName.Contains(StringTable.ChF(), StringComparison.OrdinalIgnoreCase)) || entity.LayerName.Contains(StringTable.CachedString12824(), StringComparison.OrdinalIgnoreCase) || entity.LayerName.Contains(StringTable.CachedString12825(), StringComparison.OrdinalIgnoreCase) || entity.LayerName.Contains(StringTable.CachedString12880(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reports whether an entity overlaps the adjoining data. With no adjoining polylines the
    /// result is false. Otherwise a match found by the filter's IsPolylineOfEntity, a shared layer
    /// key, or geometric containment returns true.
    /// </summary>
    private static bool HasConflictingPolyline(
      ScEntity entity,
      IReadOnlyList<ScPolyline> sectionPolylines,
      IReadOnlyList<ScPolyline> adjoiningPolylines,
      double tolerance)
    {
      PolylineEntityFilter filter = new PolylineEntityFilter();
      filter.ahes = entity;
      if (adjoiningPolylines.Any(new Func<ScPolyline, bool>(filter.IsPolylineOfEntity)))
        return true;
      // The anchor is computed once, before the loop, and reused against every polyline.
      ScPoint anchor = GetAnchorPoint(filter.ahes);
      foreach (ScPolyline polyline in adjoiningPolylines)
      {
        // A layer shaped as prefix, number, suffix is rebuilt as prefix plus number, so
        // <prefix>12<suffix> yields <prefix>12. Other names only lose a trailing suffix. The
        // entity matches when its own layer contains that key.
        string layerKey = TryParseSurroundedNumber(polyline.LayerName, out int number) ? $"{StringTable.bqQ()}{number}" : StripLayerSuffix(polyline.LayerName);
        if (!string.IsNullOrWhiteSpace(layerKey) && filter.ahes.LayerName.Contains(layerKey, StringComparison.OrdinalIgnoreCase))
          return true;
        if (filter.ahes is ScText)
        {
          foreach (ScPolyline sectionPolyline in sectionPolylines)
          {
            // Text matches when its anchor lies inside a section or adjoining outline, or within a
            // tenth of the tolerance of a section outline. A tolerance of 0.5, for example, allows
            // 0.05.
            if (IsPointInPolygon(anchor, sectionPolyline.Vertices) || IsPointInPolygon(anchor, polyline.Vertices) || DistanceToPolyline(anchor, sectionPolyline) < tolerance / 10.0)
              return true;
          }
        }
        else if (IsBoundaryLayer(filter.ahes.LayerName))
        {
          foreach (ScPolyline sectionPolyline in sectionPolylines)
          {
            if (IsPointInPolygon(anchor, sectionPolyline.Vertices) || IsMostlyInside(filter.ahes, sectionPolyline))
              return true;
          }
          if (IsPointInPolygon(anchor, polyline.Vertices) || IsMostlyInside(filter.ahes, polyline))
            return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Open polylines and entities that cross any polyline segment are rejected first. The entity
    /// then passes only if it has at least one sample point and every sample point satisfies the
    /// filter.
    /// </summary>
    private static bool IsInsideClosedPolyline(ScEntity entity, ScPolyline polyline)
    {
      VertexOnPolylineFilter filter = new VertexOnPolylineFilter();
      filter.ahet = polyline;
      if (!filter.ahet.IsClosed || CrossesSegments(entity, GetPolylineSegments(filter.ahet)))
        return false;
      IReadOnlyList<ScPoint> scPointList = GetSamplePoints(entity);
      return scPointList.Count > 0 && scPointList.All(new Func<ScPoint, bool>(filter.IsVertexOfPolyline));
    }

    private static string StripLayerSuffix(string layerName)
    {
      // Removes one trailing suffix, ignoring case. Its length is taken from the suffix itself,
      // which works because a case-insensitive match has the same length.
      return layerName.EndsWith(StringTable.auy(), StringComparison.OrdinalIgnoreCase) ? layerName.Substring(0, layerName.Length - StringTable.auy().Length) : layerName;
    }

    private static bool IsBoundaryLayer(string layerName)
    {
      // Two exact names and two substrings, all compared case-insensitively.
      return layerName.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase) || layerName.Equals(StringTable.jH(), StringComparison.OrdinalIgnoreCase) || layerName.Contains(StringTable.CgR(), StringComparison.OrdinalIgnoreCase) || layerName.Contains(StringTable.CachedString12881(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsMostlyInside(ScEntity entity, ScPolyline polyline)
    {
      VertexOnPolylineAltFilter filter = new VertexOnPolylineAltFilter();
      filter.Polyline = polyline;
      IReadOnlyList<ScPoint> scPointList = GetSamplePoints(entity);
      // The cast to double avoids integer division. Otherwise 3 of 4 would give 0. The share must
      // be strictly over half: 2 of 4 (0.5) fails, 3 of 4 passes, and no samples gives false.
      return scPointList.Count != 0 && (double) scPointList.Count(new Func<ScPoint, bool>(filter.IsVertexOfPolylineAlt)) / scPointList.Count > 0.5;
    }

    /// <summary>
    /// Text uses its insertion point. Other entities use the mean of their sample points, including
    /// Z. With no samples the result is the origin.
    /// </summary>
    private static ScPoint GetAnchorPoint(ScEntity entity)
    {
      if (entity is ScText scText)
        return scText.InsertionPoint;
      IReadOnlyList<ScPoint> scPointList = GetSamplePoints(entity);
      return scPointList.Count == 0 ? new ScPoint(0.0, 0.0, 0.0) : new ScPoint(scPointList.Average(LambdaCache.PointValueSelectorFour ?? (LambdaCache.PointValueSelectorFour = new Func<ScPoint, double>(LambdaCache.Instance.GetPreciseXCopyB))), scPointList.Average(LambdaCache.PointValueSelectorFive ?? (LambdaCache.PointValueSelectorFive = new Func<ScPoint, double>(LambdaCache.Instance.GetPreciseYCopyC))), scPointList.Average(LambdaCache.PointValueSelectorSix ?? (LambdaCache.PointValueSelectorSix = new Func<ScPoint, double>(LambdaCache.Instance.GetPreciseZCopyC))));
    }

    /// <summary>
    /// Returns the smallest distance over all segments. A polyline without segments yields
    /// double.MaxValue, which no tolerance check can pass.
    /// </summary>
    private static double DistanceToPolyline(ScPoint point, ScPolyline polyline)
    {
      double minDistance = double.MaxValue;
      foreach (LineSegment segment in GetPolylineSegments(polyline))
        minDistance = Math.Min(minDistance, DistanceToSegment(point, segment.Start, segment.End));
      return minDistance;
    }

    /// <summary>
    /// Keeps polylines whose layer is the prefix followed by a positive integer and whose placement
    /// against the sheet's section guide is Default or Extended. The guide segments are computed
    /// once, and a single counts object is passed to every ClassifyEntity call and then dropped.
    /// </summary>
    private static IReadOnlyList<ScPolyline> SelectSectionPolylines(CadDrawing drawing, SheetBoundary sheet)
    {
      IReadOnlyList<LineSegment> segments = GetPolylineSegments(sheet.SectionGuide);
      ClassificationCounts counts = new ClassificationCounts();
      List<ScPolyline> scPolylineList = new List<ScPolyline>();
      foreach (ScPolyline polyline in drawing.Entities.OfType<ScPolyline>())
      {
        if (TryParsePrefixedNumber(polyline.LayerName, out int _))
        {
          CutterPlacement classification = ClassifyEntity(polyline, sheet.SectionGuide, segments, out string _, counts);
          if (classification == CutterPlacement.Default || classification == CutterPlacement.Extended)
            scPolylineList.Add(polyline);
        }
      }
      return scPolylineList;
    }

    private static string ResolveScaleText(CadNodSidecarData sidecar, PaddedBounds bounds)
    {
      // A stored scale is used only when it parses as a positive number, with thousands separators
      // allowed, and it is rewritten in invariant form: "1,000" becomes "1000". Blank, zero,
      // negative or unparsable values fall back to a scale derived from the padded bounds'
      // MaxDistance.
      if (double.TryParse(LookupSidecarValue(sidecar, StringTable.cp()), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double result) && result > 0.0)
        return result.ToString(CultureInfo.InvariantCulture);
      string scaleName = PlotScaleCalculator.ResolvePlotScaleName(bounds.MaxDistance, null);
      // One particular derived scale name is replaced by another table string. Every other name
      // passes through unchanged.
      return scaleName.Equals(StringTable.CHX(), StringComparison.OrdinalIgnoreCase) ? StringTable.iE() : scaleName;
    }

    private static ScPoint ComputeLabelPosition(PaddedBounds bounds, CadNodSidecarData sidecar)
    {
      // Starts at the centre of the bounds, with Z fixed at 0.
      ScPoint scPoint = new ScPoint((bounds.MaxX + bounds.MinX) / 2.0, (bounds.MaxY + bounds.MinY) / 2.0, 0.0);
      // The centre snaps to a grid only when the sidecar flag equals the expected value and the
      // step parses with a magnitude above 1e-6. Example: centre (123.4, 56.7) with step 10
      // becomes (120, 60). Math.Round sends halves to even, so 125 snaps to 120.
      return !LookupSidecarValue(sidecar, StringTable.BNU()).Equals(StringTable.CachedString12882(), StringComparison.OrdinalIgnoreCase) || !double.TryParse(LookupSidecarValue(sidecar, StringTable.BNu()), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double result) || !(Math.Abs(result) > 1.0 / 1000000.0) ? scPoint : new ScPoint(Math.Round(scPoint.PreciseX / result) * result, Math.Round(scPoint.PreciseY / result) * result, 0.0);
    }

    private static PaddedBounds ComputeBounds(IReadOnlyList<ScPoint> points)
    {
      // With no points, a fixed box of 0..100 on both axes with MaxDistance 100 is returned.
      if (points.Count == 0)
        return new PaddedBounds(0.0, 0.0, 100.0, 100.0, 100.0);
      double pointsMinX = points.Min(LambdaCache.PointValueSelectorSeven ?? (LambdaCache.PointValueSelectorSeven = new Func<ScPoint, double>(LambdaCache.Instance.GetPreciseXCopyD)));
      double pointsMinY = points.Min(LambdaCache.PointValueSelectorEight ?? (LambdaCache.PointValueSelectorEight = new Func<ScPoint, double>(LambdaCache.Instance.GetPreciseYCopyD)));
      double pointsMaxX = points.Max(LambdaCache.PointValueSelectorNine ?? (LambdaCache.PointValueSelectorNine = new Func<ScPoint, double>(LambdaCache.Instance.GetPreciseXCopyE)));
      double pointsMaxY = points.Max(LambdaCache.PointValueSelectorTen ?? (LambdaCache.PointValueSelectorTen = new Func<ScPoint, double>(LambdaCache.Instance.GetPreciseYCopyE)));
      double width = pointsMaxX - pointsMinX;
      double height = pointsMaxY - pointsMinY;
      // Each side is padded by 10% of the larger extent. Example: x 0..10 and y 0..4 give padding
      // 1, bounds (-1,-1)-(11,5) and MaxDistance 12. A single point gets no padding and a
      // MaxDistance of 0.
      double num = Math.Max(width, height) * 0.1;
      double minX = pointsMinX - num;
      double minY = pointsMinY - num;
      double maxX = pointsMaxX + num;
      double maxY = pointsMaxY + num;
      double maxDistance = Math.Max(maxX - minX, maxY - minY);
      return new PaddedBounds(minX, minY, maxX, maxY, maxDistance);
    }

    private static string EnsureOutputDirectory(string activeDocumentPath, string name)
    {
      // Uses the folder of the active document. It falls back to My Documents when the path is
      // blank or has no parent folder, such as a root path.
      string folderPath = string.IsNullOrWhiteSpace(activeDocumentPath) ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) : Path.GetDirectoryName(Path.GetFullPath(activeDocumentPath)) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
      string outputPath = Path.Combine(folderPath, StringTable.CachedString12883());
      // CreateDirectory does nothing if the folder already exists, so repeated calls are harmless.
      Directory.CreateDirectory(outputPath);
      return outputPath;
    }

    /// <summary>
    /// Read, modify, write: keys already in the section survive unless FillSheetProperties
    /// overwrites them.
    /// </summary>
    private static void WriteSheetMetadata(CadNodSidecarData sidecar, SheetBoundary sheet, int count)
    {
      Dictionary<string, string> dictionary = SidecarStore.CollectSurveyValues(sidecar, StringTable.ayc());
      FillSheetProperties(dictionary, sheet, count);
      SidecarStore.StoreValueSet(sidecar, StringTable.ayc(), dictionary, true);
    }

    private static void FillSheetProperties(Dictionary<string, string> values, SheetBoundary sheet, int count)
    {
      values[StringTable.lE()] = StringTable.ayc();
      values[StringTable.CAi()] = StringTable.CachedString12884();
      values[StringTable.CachedString12885()] = StringTable.ayc();
      values[StringTable.CachedString12886()] = StringTable.CachedString12887();
      values[StringTable.CachedString12888()] = sheet.SheetNumber.ToString(CultureInfo.InvariantCulture);
      values[StringTable.CachedString12889()] = count.ToString(CultureInfo.InvariantCulture);
      values[StringTable.bSH()] = StringTable.CachedString12890();
      // The timestamp is in UTC and formatted with the invariant culture, so every write changes
      // this value even when nothing else differs.
      values[StringTable.bor()] = DateTimeOffset.UtcNow.ToString(CultureInfo.InvariantCulture);
    }

    private static Dictionary<string, object> BuildSidecarDictionary(CadDrawing drawing, SheetBoundary sheet, string activeDocumentPath)
    {
      // Keys ignore case, and a null document path is stored as an empty string. The sheet number
      // is stored twice: once inside a prefixed name and once as a boxed int.
      return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
      {
        [StringTable.Chz()] = $"{StringTable.Ctx()}{sheet.SheetNumber}",
        [StringTable.CIa()] = activeDocumentPath ?? string.Empty,
        [StringTable.CachedString12892()] = sheet.SheetNumber,
        [StringTable.CachedString12893()] = drawing.Entities.Count,
        [StringTable.CIB()] = StringTable.CachedString12887()
      };
    }

    private static CadNodSidecarData CloneSidecarData(CadNodSidecarData sidecar)
    {
      // Builds new outer dictionaries whose keys ignore case. If the source holds two keys that
      // differ only by case, ToDictionary throws ArgumentException.
      return new CadNodSidecarData()
      {
        ApplicationName = sidecar.ApplicationName,
        Dictionaries = sidecar.Dictionaries.ToDictionary(LambdaCache.ahde ?? (LambdaCache.ahde = new Func<KeyValuePair<string, Dictionary<string, object>>, string>(LambdaCache.Instance.GetEntryKey)), LambdaCache.SectionValueSelector ?? (LambdaCache.SectionValueSelector = new Func<KeyValuePair<string, Dictionary<string, object>>, Dictionary<string, object>>(LambdaCache.Instance.GetEntryValue)), StringComparer.OrdinalIgnoreCase),
        KeyValueData = sidecar.KeyValueData.ToDictionary(LambdaCache.PropertyKeySelectorSecond ?? (LambdaCache.PropertyKeySelectorSecond = new Func<KeyValuePair<string, object>, string>(LambdaCache.Instance.GetEntryKeyAlt)), LambdaCache.PropertyValueSelectorSecond ?? (LambdaCache.PropertyValueSelectorSecond = new Func<KeyValuePair<string, object>, object>(LambdaCache.Instance.GetEntryValueAlt)), StringComparer.OrdinalIgnoreCase),
        SeltaNoData = sidecar.SeltaNoData.ToDictionary(LambdaCache.PropertyKeySelectorThird ?? (LambdaCache.PropertyKeySelectorThird = new Func<KeyValuePair<string, object>, string>(LambdaCache.Instance.GetEntryKeyAltTwo)), LambdaCache.PropertyValueSelectorThird ?? (LambdaCache.PropertyValueSelectorThird = new Func<KeyValuePair<string, object>, object>(LambdaCache.Instance.GetEntryValueAltTwo)), StringComparer.OrdinalIgnoreCase)
      };
    }

    private static object DeepCloneObject(object value)
    {
      if (value == null)
        return null;
      try
      {
        // A JSON round trip. For non-null input, Deserialize<object> yields a JsonElement rather
        // than the original type.
        return JsonSerializer.Deserialize<object>(JsonSerializer.Serialize<object>(value));
      }
      catch
      {
        // If serialization fails for any reason, such as a cycle, the same reference is returned,
        // so the caller may not get an independent copy.
        return value;
      }
    }

    private static string LookupSidecarValue(CadNodSidecarData sidecar, params string[] keys)
    {
      string[] strArray = new string[6]
      {
        StringTable.pl(),
        StringTable.ayc(),
        StringTable.axi(),
        StringTable.aYc(),
        StringTable.bOb(),
        StringTable.axb()
      };
      // Section order wins over key order. If key B sits in the first section and key A only in
      // the second, a search for (A, B) returns B's value. Blank values are skipped and the result
      // is trimmed.
      foreach (string str1 in strArray)
      {
        Dictionary<string, string> dictionary = SidecarStore.CollectStringValues(sidecar, str1);
        foreach (string key in keys)
        {
          string str2;
          if (dictionary.TryGetValue(key, out str2) && !string.IsNullOrWhiteSpace(str2))
            return str2.Trim();
        }
      }
      Dictionary<string, object> section;
      // Falls back to one raw dictionary section, converting each value with the invariant
      // culture. When nothing is found the result is an empty string, so callers' Equals and
      // TryParse checks simply fail.
      if (sidecar.Dictionaries.TryGetValue(StringTable.boq(), out section))
      {
        foreach (string str3 in keys)
        {
          if (section.TryGetValue(str3, out object obj1))
          {
            string str4 = (Convert.ToString(obj1, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(str4))
              return str4;
          }
        }
      }
      return string.Empty;
    }

    private static int ReadSheetNumberFromXData(ScPolyline polyline)
    {
      // The sheet number is read only from extended data registered under the expected application
      // name. A result of 0 means none was found.
      if (!string.Equals(polyline.XData.ApplicationName, StringTable.bLc(), StringComparison.OrdinalIgnoreCase))
        return 0;
      foreach (CadXDataItem cadXdataItem in polyline.XData.Items)
      {
        // 1071 is the DXF extended-data group code for a 32-bit integer. The first such item that
        // carries a value wins.
        if (cadXdataItem.Code == 1071)
        {
          int? integerValue = cadXdataItem.IntegerValue;
          if (integerValue.HasValue)
            return integerValue.GetValueOrDefault();
        }
      }
      return 0;
    }

    private static bool TryParsePrefixedNumber(string layerName, out int number)
    {
      number = 0;
      // NumberStyles.Integer also accepts a sign and surrounding spaces after the prefix. Zero and
      // negative numbers fail, though `number` may still hold the parsed value on a false return.
      return layerName.StartsWith(StringTable.bqQ(), StringComparison.OrdinalIgnoreCase) && int.TryParse(layerName.Substring(StringTable.bqQ().Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out number) && number > 0;
    }

    private static bool TryParseSurroundedNumber(string layerName, out int number)
    {
      number = 0;
      // Parses the text between the prefix and the suffix, so <prefix>12<suffix> yields 12. Like
      // the prefix-only form, it requires a positive integer.
      return layerName.StartsWith(StringTable.bqQ(), StringComparison.OrdinalIgnoreCase) && layerName.EndsWith(StringTable.auy(), StringComparison.OrdinalIgnoreCase) && int.TryParse(layerName.Substring(StringTable.bqQ().Length, layerName.Length - StringTable.auy().Length - StringTable.bqQ().Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out number) && number > 0;
    }

    private static IEnumerable<ScPoint> EnumerateOffsetPoints(
      ScPoint center,
      double radius,
      IReadOnlyList<LineSegment> segments)
    {
      // Packs the centre, radius and segments into a SegmentCircleIntersections sequence and
      // returns it. No enumeration happens here.
      SegmentCircleIntersections intersections = new SegmentCircleIntersections(-2);
      intersections.Center = center;
      intersections.Radius = radius;
      intersections.Segments = segments;
      return intersections;
    }

    private static void RemoveClosePoints(List<ScPoint> points, double tolerance)
    {
      // Walks backwards and removes each point that lies within tolerance of any earlier point, so
      // the earliest point of a cluster survives. Chains collapse: 0, 0.6 and 1.2 on one axis with
      // tolerance 1 reduce to just 0.
      for (int index1 = points.Count - 1; index1 >= 0; --index1)
      {
        for (int index2 = 0; index2 < index1; ++index2)
        {
          if (ScPoint.PreciseDistance(points[index1], points[index2]) <= tolerance)
          {
            points.RemoveAt(index1);
            break;
          }
        }
      }
    }

    private static void RemoveClosePoints(List<double> angles, double tolerance)
    {
      // Only neighbouring entries are compared, so near duplicates are caught only when they sit
      // next to each other, as in a sorted list.
      for (int index = angles.Count - 1; index > 0; --index)
      {
        if (Math.Abs(angles[index] - angles[index - 1]) <= tolerance)
          angles.RemoveAt(index);
      }
      // Handles the wrap at 360 degrees. With [0.2, 10, 359.9] and tolerance 0.5, 0.2 + 360 -
      // 359.9 = 0.3, so 359.9 is dropped.
      if (angles.Count <= 1 || Math.Abs(angles[0] + 360.0 - angles[angles.Count - 1]) > tolerance)
        return;
      angles.RemoveAt(angles.Count - 1);
    }

    private static ScPoint NearestPoint(ScPoint point, IReadOnlyList<ScPoint> candidates)
    {
      // The candidate list must not be empty. On ties the earlier candidate is kept, because the
      // comparison is strict.
      ScPoint scPoint = candidates[0];
      double num = ScPoint.PreciseDistance(point, scPoint);
      for (int index = 1; index < candidates.Count; ++index)
      {
        double d = ScPoint.PreciseDistance(point, candidates[index]);
        if (d < num)
        {
          scPoint = candidates[index];
          num = d;
        }
      }
      return scPoint;
    }

    private static ScPoint MoveByAngle(ScPoint origin, double distance, double angleDegrees)
    {
      // Angles are in degrees, counterclockwise from +X, and Z is kept. Example: from (1,1), 90°
      // and distance 2 give (1,3), up to rounding.
      double num = angleDegrees * Math.PI / 180.0;
      return new ScPoint(origin.PreciseX + Math.Cos(num) * distance, origin.PreciseY + Math.Sin(num) * distance, origin.PreciseZ);
    }

    private static double AngleBetween(ScPoint start, ScPoint end)
    {
      // Example: from (0,0) to (0,1), Atan2 gives 90°, which NormalizeDegrees then maps into its
      // range.
      return NormalizeDegrees(Math.Atan2(end.PreciseY - start.PreciseY, end.PreciseX - start.PreciseX) * 180.0 / Math.PI);
    }

    private static bool IsAngleWithinSweep(double angle, double startAngle, double sweep)
    {
      // A sweep of 0.001 degrees or less holds no angle.
      if (Math.Abs(sweep) <= 0.001)
        return false;
      double delta = NormalizeDegrees(angle - startAngle);
      // For a clockwise (negative) sweep, a positive delta is shifted by -360 so that it has the
      // sweep's sign. Example: start 10, sweep -90, angle 330 gives delta -40 either directly or
      // after the shift, and -40/-90 ≈ 0.44 lies inside.
      double num = sweep < 0.0 ? (delta > 0.0 ? delta - 360.0 : delta) / sweep : delta / sweep;
      // The 0.001 slack is a fraction of the sweep, not a number of degrees, so a 90° sweep allows
      // about 0.09° at each end.
      return num >= -0.001 && num <= 1.001;
    }
  }
}
