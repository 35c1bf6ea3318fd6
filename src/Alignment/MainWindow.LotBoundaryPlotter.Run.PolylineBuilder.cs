/*
 * Exports closed CAD parcel polylines as lot boundary records in one JSON file. Parcels are
 * processed in three layer passes and ordered by handle. Each parcel gets a tie line from the
 * survey origin to its first vertex, then one line per polygon edge, each with a quadrant bearing
 * and a distance. Each edge is first matched against overlay constraints read from an earlier JSON
 * file, keyed by layer, lot and segment text. If none is found, it is matched against collinear
 * segments from the LDC boundary data. Matched edges that share an overlay group then have one
 * distance adjusted so that their sum equals the group's target.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Boundary;
using CadPolyline = GalriNor.App.CAD.Entities.ScPolyline;
using CadPoint = GalriNor.App.CAD.Entities.ScPoint;

namespace Alignment;

internal static partial class LotBoundaryExporter
{
  /// <summary>
  /// Serializer options for the written file: indented, and null properties are still written
  /// because the ignore condition is Never.
  /// </summary>
  private static readonly JsonSerializerOptions OverlayJsonOptions = new()
  {
    WriteIndented = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.Never
  };

  /// <summary>
  /// Used when reading the overlay file, so JSON property names match regardless of letter case.
  /// </summary>
  private static readonly JsonSerializerOptions OverlayReadOptions = new()
  {
    PropertyNameCaseInsensitive = true
  };

  /// <summary>
  /// The overlay lookup and the boundary segments are built once and shared by every parcel.
  /// Records are appended pass by pass, so the output lists all "closed layer" lots first, then
  /// "harris", then "curved". A later parcel with the same group and lot number replaces the
  /// earlier record but keeps its position in the list.
  /// </summary>
  public static void WriteLotExportFile(
    IReadOnlyList<CadPolyline> closedParcels,
    IReadOnlyList<global::GalriNor.App.Services.Survey.LdcBoundaryData> ldcBoundaries,
    string outputFolder,
    string outputBaseName,
    int calculationPrecision,
    string bearingFormat,
    double originNorthing,
    double originEasting)
  {
    // Tolerance for collinearity tests: twice the smallest displayed unit, but never below 0.02.
    // For example, precision 3 gives 0.002, which is raised to 0.02. Precision 1 gives 0.2.
    double distanceProximity = Math.Max(0.02, Math.Pow(10, -calculationPrecision) * 2.0);
    Dictionary<string, List<OverlayConstraint>> overlayLookup = LoadOverlayingSegmentsLookup(outputFolder, outputBaseName);
    List<SegmentRecord> boundarySegments = BuildOverlayBoundarySegments(ldcBoundaries);
    List<LotRecord> blocks = new();
    // Only parcels whose layer name equals one of these strings, ignoring case, are ever exported.
    // Parcels on other layers are skipped.
    string[] lotTypePasses =
    {
      "closed layer",
      "harris",
      "curved"
    };

    for (int passIndex = 0; passIndex < lotTypePasses.Length; passIndex++)
    {
      string lotTypeGroup = lotTypePasses[passIndex];
      // Open polylines are dropped. Handles are parsed as hex numbers, and any handle that cannot
      // be parsed sorts last.
      List<CadPolyline> orderedParcels = closedParcels
        .Where(parcel => parcel.IsClosed && MatchesLotTypeGroup(parcel, lotTypeGroup))
        .OrderBy(ParseHandleValue)
        .ToList();

      // Reset for each pass. The key also carries the group name, so records from different passes
      // never collide.
      Dictionary<string, int> blockIndexByKey = new(StringComparer.OrdinalIgnoreCase);
      foreach (CadPolyline parcel in orderedParcels)
      {
        string blockNumber = ReadParcelLotNumber(parcel);
        // Rounded to whole square units with banker's rounding. For example, 120.5 becomes 120 and
        // 121.5 becomes 122.
        double area = Math.Round(ComputeSignedArea(parcel), 0, MidpointRounding.ToEven);

        // The value 0.05 is used twice: it is the largest gap at which a constraint distance
        // replaces the measured one, and the largest gap the group fitting step will close.
        List<LineData> lines = BuildLotBoundaryLineData(
          parcel,
          lotTypeGroup,
          blockNumber,
          calculationPrecision,
          bearingFormat,
          originNorthing,
          originEasting,
          overlayLookup,
          boundarySegments,
          distanceProximity,
          minDistance: 0.05);

        // Only the display fields are copied. NumericDistance, OverlayGroupKey and
        // OverlayTargetDistance are working values and are not written out.
        LotRecord block = new()
        {
          BlockNumber = blockNumber,
          LotType = lotTypeGroup,
          Area = area,
          Lines = lines.Select(line => new ExportLine
          {
            From = line.From,
            To = line.To,
            NS = line.NS,
            Degrees = line.Degrees,
            Minutes = line.Minutes,
            EW = line.EW,
            Distance = line.Distance,
            FromY = line.FromY,
            FromX = line.FromX,
            ToY = line.ToY,
            ToX = line.ToX,
            Adjoining = line.Adjoining,
            Source = line.Source
          }).ToList()
        };

        string lookupKey = lotTypeGroup + "::" + (string.IsNullOrWhiteSpace(blockNumber) ? "UNRESOLVED" : blockNumber.Trim());
        if (blockIndexByKey.TryGetValue(lookupKey, out int existingIndex))
        {
          blocks[existingIndex] = block;
        }
        else
        {
          blockIndexByKey[lookupKey] = blocks.Count;
          blocks.Add(block);
        }
      }
    }

    // The output path is the folder plus the bare file name. The overlay input uses the same name
    // prefixed with outputBaseName. Any existing file at this path is overwritten.
    string outputPath = Path.Combine(outputFolder, LotLinesJsonFileName);
    File.WriteAllText(outputPath, JsonSerializer.Serialize(blocks, OverlayJsonOptions));
  }

  /// <summary>
  /// Produces the tie line labelled "BOU (P.O.B)" to vertex 1, followed by one line per edge,
  /// ending with the edge that closes back to vertex 1. If fewer than two distinct vertices remain
  /// after de-duplication, the list is empty and has no tie line. Constraint matching is applied to
  /// each edge as it is built. Group distance fitting runs once, after all edges exist.
  /// </summary>
  private static List<LineData> BuildLotBoundaryLineData(
    CadPolyline polygon,
    string lotTypeGroup,
    string blockNumber,
    int calculationPrecision,
    string bearingFormat,
    double originNorthing,
    double originEasting,
    Dictionary<string, List<OverlayConstraint>> overlayLookup,
    List<SegmentRecord> boundarySegments,
    double distanceProximity,
    double minDistance)
  {
    List<LineData> lines = new();
    List<CadPoint> polygonPoints = GetClosedPolygonPoints(polygon, calculationPrecision);
    if (polygonPoints.Count < 2)
    {
      return lines;
    }

    CadPoint start = polygonPoints[0];
    // Atan2 takes the east difference first, so the result is an azimuth measured clockwise from
    // north. For example, dx = 1 and dy = 0 gives 90°.
    double dx = start.PreciseX - originEasting;
    double dy = start.PreciseY - originNorthing;
    double firstDistance = Math.Sqrt((dx * dx) + (dy * dy));
    // The bearing is formatted to text and then split back into letters, degrees and minutes. The
    // stored parts are therefore exactly what the chosen format prints. For example, azimuth 123.5
    // in minutes format becomes "S56°30'E", which splits into S, 56, 30, E.
    var firstBearing = ParseBearing(FormatBearing(NormalizeDegrees(Math.Atan2(dx, dy) * 180d / Math.PI), bearingFormat));

    // The tie line starts at the origin coordinates, not at a vertex, and carries the default
    // adjoining label and source. It never goes through constraint matching.
    lines.Add(new LineData
    {
      From = "BOU (P.O.B)",
      To = "1",
      NS = firstBearing.ns,
      Degrees = firstBearing.deg,
      Minutes = firstBearing.min,
      EW = firstBearing.ew,
      Distance = FormatMeters(firstDistance, calculationPrecision),
      NumericDistance = firstDistance,
      FromY = Round(originNorthing, calculationPrecision),
      FromX = Round(originEasting, calculationPrecision),
      ToY = Round(start.PreciseY, calculationPrecision),
      ToX = Round(start.PreciseX, calculationPrecision),
      Adjoining = "HWP",
      Source = "calculated"
    });

    for (int vertexIndex = 0; vertexIndex < polygonPoints.Count; vertexIndex++)
    {
      CadPoint from = polygonPoints[vertexIndex];
      // The modulo wraps the last vertex back to the first, which closes the polygon.
      CadPoint to = polygonPoints[(vertexIndex + 1) % polygonPoints.Count];
      dx = to.PreciseX - from.PreciseX;
      dy = to.PreciseY - from.PreciseY;
      double distance = Math.Sqrt((dx * dx) + (dy * dy));
      var bearing = ParseBearing(FormatBearing(NormalizeDegrees(Math.Atan2(dx, dy) * 180d / Math.PI), bearingFormat));
      string lineFrom = (vertexIndex + 1).ToString(CultureInfo.InvariantCulture);
      // Only the last edge satisfies the test, so its To label wraps to "1". With four vertices
      // the edges are labelled 1→2, 2→3, 3→4 and 4→1.
      string lineTo = vertexIndex + 2 > polygonPoints.Count ? "1" : (vertexIndex + 2).ToString(CultureInfo.InvariantCulture);

      LineData lineData = new()
      {
        From = lineFrom,
        To = lineTo,
        NS = bearing.ns,
        Degrees = bearing.deg,
        Minutes = bearing.min,
        EW = bearing.ew,
        Distance = FormatMeters(distance, calculationPrecision),
        NumericDistance = distance,
        FromY = Round(from.PreciseY, calculationPrecision),
        FromX = Round(from.PreciseX, calculationPrecision),
        ToY = Round(to.PreciseY, calculationPrecision),
        ToX = Round(to.PreciseX, calculationPrecision),
        Adjoining = "HWP",
        Source = "calculated"
      };

      // The From and To labels built here are the same text used in the overlay keys ("1 TO 2").
      // Renumbering the vertices would therefore change which constraints match.
      ApplyOverlayConstraintToLineData(
        lineData,
        lotTypeGroup,
        blockNumber,
        lineFrom,
        lineTo,
        calculationPrecision,
        overlayLookup,
        boundarySegments,
        distanceProximity,
        minDistance);

      lines.Add(lineData);
    }

    // Apply overlapping segment overlays - fix gaps and overlaps
    FitOverlayingSegmentWithMatching(lines, calculationPrecision, minDistance);

    return lines;
  }

  /// <summary>
  /// Overlay constraints take priority. The boundary segment fallback runs only when no overlay
  /// candidate is found. On a match, the bearing parts and label are replaced, the distance is
  /// replaced only when it is close to the measured one, and the group key and target are set for
  /// the later fitting step.
  /// </summary>
  private static void ApplyOverlayConstraintToLineData(
    LineData line,
    string lotTypeGroup,
    string blockNumber,
    string lineFrom,
    string lineTo,
    int calculationPrecision,
    Dictionary<string, List<OverlayConstraint>> overlayLookup,
    List<SegmentRecord> boundarySegments,
    double distanceProximity,
    double minDistance)
  {
    if (TryFindOverlayConstraint(line, lotTypeGroup, blockNumber, lineFrom, lineTo, overlayLookup, boundarySegments, distanceProximity, out OverlayConstraint? constraint, out bool reverseMatch)
      && constraint is not null)
    {
      // A null field in the constraint keeps the value computed from the geometry.
      string resolvedNs = constraint.NS ?? line.NS;
      string resolvedEw = constraint.EW ?? line.EW;
      // A reversed match means the key was found with From and To swapped. The bearing's N/S and
      // E/W letters are flipped, while degrees and minutes are kept, which gives the back bearing.
      if (reverseMatch)
      {
        resolvedNs = ReverseBearingLetter(resolvedNs, "N", "S");
        resolvedEw = ReverseBearingLetter(resolvedEw, "E", "W");
      }

      line.NS = resolvedNs;
      line.Degrees = constraint.Degrees ?? line.Degrees;
      line.Minutes = constraint.Minutes ?? line.Minutes;
      line.EW = resolvedEw;

      // NumericDistance is always set when lines are built. Parsing the text is a fallback for a
      // zero value.
      double lineDistance = line.NumericDistance > 0
        ? line.NumericDistance
        : ParseMeters(line.Distance);
      // For example, with a measured 25.030, a constraint of 25.000 and minDistance 0.05, the gap
      // is 0.03, so 25.000 is used. A constraint of 24.900 leaves a gap of 0.13, so 25.030 is
      // kept.
      double targetDistance = constraint.Distance > 0 ? constraint.Distance : lineDistance;
      if (lineDistance > 0 && constraint.Distance > 0 && Math.Abs(lineDistance - constraint.Distance) > minDistance)
      {
        // If the two values are too far apart, keep current measured distance unchanged.
        targetDistance = lineDistance;
      }

      line.NumericDistance = targetDistance;
      line.Distance = FormatMeters(targetDistance, calculationPrecision);
      line.Adjoining = "Cor " + constraint.MotherLotNumber;
      line.Source = "added constraints";
      // Lines sharing this key came from the same mother-lot segment. The fitting step later
      // forces their summed distance to match the target distance.
      line.OverlayGroupKey = BuildOverlayGroupKey(constraint.MotherLotNumber, constraint.BoundarySegment);
      line.OverlayTargetDistance = constraint.TargetDistance;
      return;
    }

    // Runs only when no overlay candidate exists. Edges that already matched an overlay returned
    // above.
    ApplyBoundarySegmentConstraint(line, boundarySegments, distanceProximity);
  }

  /// <summary>
  /// Only lines still marked "calculated" are considered. The collinear segment with the lowest
  /// score wins, and on equal scores the earlier segment in the list is kept. Unlike the overlay
  /// path, the distance text is left unchanged. The segment's distance becomes the group target, so
  /// fitting can still adjust the line.
  /// </summary>
  private static bool ApplyBoundarySegmentConstraint(
    LineData line,
    List<SegmentRecord> boundarySegments,
    double distanceProximity)
  {
    if (boundarySegments.Count == 0 || !string.Equals(line.Source, "calculated", StringComparison.OrdinalIgnoreCase))
    {
      return false;
    }

    SegmentRecord? best = null;
    double bestScore = double.MaxValue;
    bool bestReverse = false;
    foreach (SegmentRecord segment in boundarySegments)
    {
      if (!TryScoreBoundarySegmentMatch(line, segment, distanceProximity, out double score, out bool reverse))
      {
        continue;
      }

      if (score < bestScore)
      {
        bestScore = score;
        best = segment;
        bestReverse = reverse;
      }
    }

    if (best is null)
    {
      return false;
    }

    // When the line runs against the segment's direction, the segment's bearing letters are
    // flipped. A null letter keeps the computed value.
    line.NS = best.NS is null ? line.NS : bestReverse ? ReverseBearingLetter(best.NS, "N", "S") : best.NS;
    line.Degrees = best.Degrees ?? line.Degrees;
    line.Minutes = best.Minutes ?? line.Minutes;
    line.EW = best.EW is null ? line.EW : bestReverse ? ReverseBearingLetter(best.EW, "E", "W") : best.EW;
    line.Adjoining = "Cor " + best.LotNumber;
    line.Source = "added constraints";
    line.OverlayGroupKey = BuildOverlayGroupKey(best.LotNumber, best.Segment);
    line.OverlayTargetDistance = best.Distance;
    return true;
  }

  /// <summary>
  /// Candidates are collected first from keys in the line's own direction ("1 TO 2"), then from the
  /// swapped keys ("2 TO 1"), which are marked reversed. The lowest score wins. On equal scores the
  /// first candidate collected is kept, so forward matches beat reversed ones.
  /// </summary>
  private static bool TryFindOverlayConstraint(
    LineData line,
    string lotTypeGroup,
    string blockNumber,
    string lineFrom,
    string lineTo,
    Dictionary<string, List<OverlayConstraint>> overlayLookup,
    List<SegmentRecord> boundarySegments,
    double distanceProximity,
    out OverlayConstraint? constraint,
    out bool matchReversedSegment)
  {
    constraint = null;
    matchReversedSegment = false;

    List<(OverlayConstraint Constraint, bool Reversed)> candidates = new();
    // For group "closed layer" and lot "Lot 5", the keys tried are "closedlayer::Lot 5::1 TO 2",
    // "Lot 5::1 TO 2", then the same pair for "5" and for "L5".
    foreach (string key in BuildOverlayCandidateKeys(lotTypeGroup, blockNumber, lineFrom, lineTo))
    {
      if (overlayLookup.TryGetValue(key, out List<OverlayConstraint>? matches))
      {
        candidates.AddRange(matches.Select(match => (match, false)));
      }
    }

    foreach (string key in BuildOverlayCandidateKeys(lotTypeGroup, blockNumber, lineTo, lineFrom))
    {
      if (overlayLookup.TryGetValue(key, out List<OverlayConstraint>? matches))
      {
        candidates.AddRange(matches.Select(match => (match, true)));
      }
    }

    if (candidates.Count == 0)
    {
      return false;
    }

    double bestScore = double.MaxValue;
    (OverlayConstraint Constraint, bool Reversed)? best = null;
    foreach (var candidate in candidates)
    {
      double score = ComputeBoundaryMatchScore(line, candidate.Constraint, candidate.Reversed, boundarySegments, distanceProximity);
      if (score < bestScore)
      {
        bestScore = score;
        best = candidate;
      }
    }

    if (best is null)
    {
      return false;
    }

    constraint = best.Value.Constraint;
    matchReversedSegment = best.Value.Reversed;
    return true;
  }

  /// <summary>
  /// Lower scores are better. Each degree of difference between the line's azimuth and the
  /// constraint's bearing adds 1000. An unreadable constraint bearing adds a flat 100000. If the
  /// LDC data holds a segment with the same mother lot and segment name, that segment's geometric
  /// score is added, or 50000 if it is not collinear with the line. A zero-length line skips the
  /// azimuth term.
  /// </summary>
  private static double ComputeBoundaryMatchScore(
    LineData line,
    OverlayConstraint constraint,
    bool reverseMatch,
    List<SegmentRecord> boundarySegments,
    double distanceProximity)
  {
    double score = 0;

    if (TryGetAzimuthDegrees(line, out double lineAzimuth))
    {
      score += TryGetAzimuthDegreesFromSegment(constraint, reverseMatch, out double segmentAzimuth)
        ? AzimuthDifferenceDegrees(lineAzimuth, segmentAzimuth) * 1000
        : 100000;
    }

    // Takes the first segment whose lot number and segment name both match, ignoring case.
    SegmentRecord? collinearMatch = boundarySegments
      .FirstOrDefault(candidate => string.Equals(candidate.LotNumber, constraint.MotherLotNumber, StringComparison.OrdinalIgnoreCase)
        && string.Equals(candidate.Segment, constraint.BoundarySegment, StringComparison.OrdinalIgnoreCase));

    if (collinearMatch is not null)
    {
      score += TryScoreBoundarySegmentMatch(line, collinearMatch, distanceProximity, out double collinearScore, out _)
        ? collinearScore
        : 50000;
    }

    return score;
  }

  private static void FitOverlayingSegmentWithMatching(
    List<LineData> block,
    int calculationPrecision,
    double distanceTolerance)
  {
    // One displayed unit, such as 0.001 at precision 3. It is also the smallest length the
    // adjusted line may be set to.
    double segmentTolerance = Math.Pow(10, -calculationPrecision);
    double distanceMatchTolerance = segmentTolerance / 10;
    foreach (var group in block
      .Where(item => !string.Equals(item.From, "BOU (P.O.B)", StringComparison.OrdinalIgnoreCase)
        && string.Equals(item.Source, "added constraints", StringComparison.OrdinalIgnoreCase)
        && !string.IsNullOrWhiteSpace(item.OverlayGroupKey)
        && item.OverlayTargetDistance > 0)
      .GroupBy(item => item.OverlayGroupKey!))
    {
      List<LineData> matchingLines = group.ToList();
      if (matchingLines.Count < 2)
      {
        continue;
      }

      // The target is taken from the first line in the group. It is rounded the same way as line
      // distances, so both sides of the comparison use displayed values.
      double expectedCombined = ParseMeters(FormatMeters(matchingLines[0].OverlayTargetDistance, calculationPrecision));
      double currentCombined = matchingLines.Sum(item => ParseMeters(item.Distance));
      if (currentCombined <= 0)
      {
        continue;
      }

      double diff = expectedCombined - currentCombined;
      // Skipped when the sum already matches to within a tenth of a unit, or when the gap exceeds
      // distanceTolerance. Larger gaps are left untouched.
      if (Math.Abs(diff) < distanceMatchTolerance || Math.Abs(diff) > distanceTolerance)
      {
        continue;
      }

      // The longest line absorbs the whole difference. On equal lengths, the first line in edge
      // order is chosen.
      LineData? adjustableLine = matchingLines
        .OrderByDescending(item => item.NumericDistance > 0 ? item.NumericDistance : ParseMeters(item.Distance))
        .FirstOrDefault();
      if (adjustableLine is null)
      {
        continue;
      }

      ApplyLineDistance(adjustableLine, Math.Max(segmentTolerance, ParseMeters(adjustableLine.Distance) + diff), calculationPrecision);
      // Because the distance is re-read from its formatted text, rounding can leave a small
      // remainder. Up to three more passes re-sum and correct until the remainder falls below a
      // tenth of a unit.
      for (int iteration = 0; iteration < 3; iteration++)
      {
        double combinedDistance = matchingLines.Sum(item => ParseMeters(item.Distance));
        double remainingDiff = expectedCombined - combinedDistance;
        if (Math.Abs(remainingDiff) < distanceMatchTolerance)
        {
          break;
        }

        ApplyLineDistance(adjustableLine, Math.Max(segmentTolerance, ParseMeters(adjustableLine.Distance) + remainingDiff), calculationPrecision);
      }
    }
  }

  /// <summary>
  /// Keeps the numeric and display distances in step. Later sums read the display text.
  /// </summary>
  private static void ApplyLineDistance(LineData line, double distance, int calculationPrecision)
  {
    line.NumericDistance = distance;
    line.Distance = FormatMeters(distance, calculationPrecision);
  }

  /// <summary>
  /// Returns false when the line is not collinear with the segment or either has zero length. The
  /// match is marked reversed when the line runs opposite to the segment's direction. The score is
  /// the heading difference × 1000, plus the mean endpoint offset × 100, plus how far the line's
  /// midpoint projects beyond the segment ends. For example, 0.1°, 0.01 and a midpoint inside the
  /// segment give 100 + 1 + 0 = 101.
  /// </summary>
  private static bool TryScoreBoundarySegmentMatch(
    LineData line,
    SegmentRecord segment,
    double distanceProximity,
    out double score,
    out bool reverseMatch)
  {
    score = double.MaxValue;
    reverseMatch = false;

    if (!IsSegmentCollinear(line, segment, distanceProximity))
    {
      return false;
    }

    double dot = ((segment.ToX - segment.FromX) * (line.ToX - line.FromX))
      + ((segment.ToY - segment.FromY) * (line.ToY - line.FromY));
    reverseMatch = dot < 0;

    double lineLength = Math.Sqrt(Sq(line.ToX - line.FromX) + Sq(line.ToY - line.FromY));
    double segmentLength = Math.Sqrt(Sq(segment.ToX - segment.FromX) + Sq(segment.ToY - segment.FromY));
    if (lineLength <= 0 || segmentLength <= 0)
    {
      return false;
    }

    // These headings are counter-clockwise from east, unlike the azimuths elsewhere. Only their
    // difference is used, so the convention does not matter here.
    double lineHeading = Math.Atan2(line.ToY - line.FromY, line.ToX - line.FromX) * 180d / Math.PI;
    double segmentHeading = Math.Atan2(segment.ToY - segment.FromY, segment.ToX - segment.FromX) * 180d / Math.PI;
    double headingDifference = CircularDegreeDifference(lineHeading, segmentHeading);

    double distFromStart = PointToSegmentDistance(line.FromX, line.FromY, segment.FromX, segment.FromY, segment.ToX, segment.ToY);
    double distFromEnd = PointToSegmentDistance(line.ToX, line.ToY, segment.FromX, segment.FromY, segment.ToX, segment.ToY);
    double avgOffset = (distFromStart + distFromEnd) * 0.5;

    double midX = (line.FromX + line.ToX) * 0.5;
    double midY = (line.FromY + line.ToY) * 0.5;
    double projection = PointProjectionRatio(midX, midY, segment.FromX, segment.FromY, segment.ToX, segment.ToY);
    // Zero while the midpoint projects inside the segment. Outside it, the penalty is the
    // overshoot as a fraction of the segment length; for example, a projection of 1.3 gives 0.3.
    double lengthPenalty = projection < 0 ? -projection : (projection > 1 ? projection - 1 : 0);

    score = headingDifference * 1000 + avgOffset * 100 + lengthPenalty;
    return true;
  }

  /// <summary>
  /// Both line endpoints must lie within distanceProximity of the segment's infinite line. Their
  /// projected span must also overlap the segment after extending it by distanceProximity at each
  /// end. A zero-length segment never matches.
  /// </summary>
  private static bool IsSegmentCollinear(
    LineData line,
    SegmentRecord segment,
    double distanceProximity)
  {
    double segmentDx = segment.ToX - segment.FromX;
    double segmentDy = segment.ToY - segment.FromY;
    double segmentLengthSq = (segmentDx * segmentDx) + (segmentDy * segmentDy);
    if (segmentLengthSq <= 0)
    {
      return false;
    }

    double segmentLength = Math.Sqrt(segmentLengthSq);
    // The cross product divided by the segment length gives each endpoint's perpendicular distance
    // from the segment line.
    double distFromStart = Math.Abs((line.FromX - segment.FromX) * segmentDy - (line.FromY - segment.FromY) * segmentDx) / segmentLength;
    double distFromEnd = Math.Abs((line.ToX - segment.FromX) * segmentDy - (line.ToY - segment.FromY) * segmentDx) / segmentLength;
    if (distFromStart > distanceProximity || distFromEnd > distanceProximity)
    {
      return false;
    }

    // Projection parameters: 0 at the segment's From point and 1 at its To point.
    double startAlong = ((line.FromX - segment.FromX) * segmentDx + (line.FromY - segment.FromY) * segmentDy) / segmentLengthSq;
    double endAlong = ((line.ToX - segment.FromX) * segmentDx + (line.ToY - segment.FromY) * segmentDy) / segmentLengthSq;
    // Converts the absolute tolerance into segment fractions. For example, a segment of length 10
    // with proximity 0.02 allows 0.002 beyond each end.
    double extraTolerance = distanceProximity / segmentLength;
    double minAlong = Math.Min(startAlong, endAlong);
    if (Math.Max(startAlong, endAlong) < -extraTolerance || minAlong > 1 + extraTolerance)
    {
      return false;
    }

    return true;
  }

  /// <summary>
  /// Ignores direction, so the result lies between 0 and 90. For example, 10° and 190° give 0, and
  /// 10° and 350° give 20.
  /// </summary>
  private static double CircularDegreeDifference(double a, double b)
  {
    double delta = Math.Abs(NormalizeDegrees(a) - NormalizeDegrees(b));
    while (delta > 180)
    {
      delta -= 360;
    }

    delta = Math.Abs(delta);
    return Math.Min(delta, Math.Abs(180 - delta));
  }

  /// <summary>
  /// Keeps direction, so the result lies between 0 and 180. For example, 10° and 350° give 20, and
  /// 10° and 190° give 180.
  /// </summary>
  private static double AzimuthDifferenceDegrees(double a, double b)
  {
    double delta = Math.Abs(NormalizeDegrees(a) - NormalizeDegrees(b));
    while (delta > 180)
    {
      delta -= 360;
    }

    return Math.Abs(delta);
  }

  /// <summary>
  /// Measures the distance to the infinite line through A and B; it is not clamped to the segment
  /// ends. When A and B coincide, it returns the distance to A.
  /// </summary>
  private static double PointToSegmentDistance(double x, double y, double ax, double ay, double bx, double by)
  {
    double dx = bx - ax;
    double dy = by - ay;
    double lengthSq = (dx * dx) + (dy * dy);
    if (lengthSq <= 0)
    {
      return Math.Sqrt(Sq(x - ax) + Sq(y - ay));
    }

    return Math.Abs((x - ax) * dy - (y - ay) * dx) / Math.Sqrt(lengthSq);
  }

  /// <summary>
  /// Returns 0 when A and B coincide, so a degenerate segment adds no length penalty.
  /// </summary>
  private static double PointProjectionRatio(double x, double y, double ax, double ay, double bx, double by)
  {
    double dx = bx - ax;
    double dy = by - ay;
    double lengthSq = (dx * dx) + (dy * dy);
    if (lengthSq <= 0)
    {
      return 0;
    }

    return ((x - ax) * dx + (y - ay) * dy) / lengthSq;
  }

  /// <summary>
  /// Returns an azimuth clockwise from north. Returns false when both coordinate differences are
  /// within 1e-9, meaning the line has no direction.
  /// </summary>
  private static bool TryGetAzimuthDegrees(LineData line, out double azimuth)
  {
    azimuth = 0;
    double dx = line.ToX - line.FromX;
    double dy = line.ToY - line.FromY;
    if (Math.Abs(dx) <= 1e-9 && Math.Abs(dy) <= 1e-9)
    {
      return false;
    }

    azimuth = NormalizeDegrees(Math.Atan2(dx, dy) * 180d / Math.PI);
    return true;
  }

  /// <summary>
  /// Converts a quadrant bearing into an azimuth. Degrees and minutes must both parse as integers,
  /// and the letters must form one of the four N/S–E/W pairs. For example, S 30°15' W gives 180 +
  /// 30.25 = 210.25, and reversing it gives 30.25.
  /// </summary>
  private static bool TryGetAzimuthDegreesFromSegment(OverlayConstraint constraint, bool reverseMatch, out double azimuth)
  {
    azimuth = 0;
    if (!int.TryParse(constraint.Degrees, out int deg) || !int.TryParse(constraint.Minutes, out int min))
    {
      return false;
    }

    double angle = deg + (min / 60d);
    string ns = (constraint.NS ?? string.Empty).Trim().ToUpperInvariant();
    string ew = (constraint.EW ?? string.Empty).Trim().ToUpperInvariant();

    double baseAzimuth = ns switch
    {
      "N" when ew == "E" => angle,
      "N" when ew == "W" => 360 - angle,
      "S" when ew == "E" => 180 - angle,
      "S" when ew == "W" => 180 + angle,
      _ => double.NaN
    };

    if (double.IsNaN(baseAzimuth))
    {
      return false;
    }

    azimuth = reverseMatch
      ? (baseAzimuth + 180) % 360
      : baseAzimuth;
    return true;
  }

  /// <summary>
  /// Reads the overlay file from outputFolder, named outputBase plus the lot-lines file name. A
  /// missing file or malformed JSON gives an empty lookup; only JsonException is caught. Each
  /// overlaying segment of each block becomes a constraint that carries the block's bearing.
  /// </summary>
  private static Dictionary<string, List<OverlayConstraint>> LoadOverlayingSegmentsLookup(string outputFolder, string outputBase)
  {
    Dictionary<string, List<OverlayConstraint>> lookup = new(StringComparer.OrdinalIgnoreCase);
    string overlayPath = Path.Combine(outputFolder, outputBase + LotLinesJsonFileName);
    if (!File.Exists(overlayPath))
    {
      return lookup;
    }

    List<LotSegment>? blocks;
    try
    {
      blocks = JsonSerializer.Deserialize<List<LotSegment>>(File.ReadAllText(overlayPath), OverlayReadOptions);
    }
    catch (JsonException)
    {
      return lookup;
    }

    foreach (LotSegment block in blocks ?? new List<LotSegment>())
    {
      if (block.OverlayingSegments is null)
      {
        continue;
      }

      foreach (OverlayingSegment overlay in block.OverlayingSegments)
      {
        // LotIdentifier is preferred, and LotNumber is used only when it is null.
        string lotIdentifier = overlay.LotIdentifier ?? overlay.LotNumber;
        OverlayConstraint constraint = new()
        {
          NS = block.NS,
          Degrees = block.Degrees,
          Minutes = block.Minutes,
          EW = block.EW,
          Distance = overlay.OriginalDistance,
          MotherLotNumber = block.LotNumber,
          BoundarySegment = block.BoundarySegment,
          TargetDistance = block.Distance > 0 ? block.Distance : overlay.OriginalDistance
        };

        RegisterOverlayConstraint(lookup, overlay.Layer ?? string.Empty, lotIdentifier, overlay.Segment ?? string.Empty, constraint);
      }
    }

    return lookup;
  }

  /// <summary>
  /// Registers the constraint under every lot key variant. The key carries the layer prefix only
  /// when the layer is non-blank, and unprefixed keys are also looked up for every group. A
  /// constraint equal to an existing one on mother lot, segment, distance and target (within 1e-9)
  /// is not added again under the same key.
  /// </summary>
  private static void RegisterOverlayConstraint(
    Dictionary<string, List<OverlayConstraint>> lookup,
    string layerName,
    string lotIdentifier,
    string segment,
    OverlayConstraint constraint)
  {
    string normalizedLayer = NormalizeLotTypeGroup(layerName);
    List<string> lotKeys = BuildLotKeys(lotIdentifier);
    foreach (string lotKey in lotKeys)
    {
      string composite = string.IsNullOrWhiteSpace(normalizedLayer)
        ? lotKey + "::" + segment
        : normalizedLayer + "::" + lotKey + "::" + segment;

      if (!lookup.TryGetValue(composite, out List<OverlayConstraint>? constraints))
      {
        constraints = new List<OverlayConstraint>();
        lookup[composite] = constraints;
      }

      if (!constraints.Any(existing => string.Equals(existing.MotherLotNumber, constraint.MotherLotNumber, StringComparison.OrdinalIgnoreCase)
        && string.Equals(existing.BoundarySegment, constraint.BoundarySegment, StringComparison.OrdinalIgnoreCase)
        && Math.Abs(existing.Distance - constraint.Distance) < 1e-9
        && Math.Abs(existing.TargetDistance - constraint.TargetDistance) < 1e-9))
      {
        constraints.Add(constraint);
      }
    }
  }

  /// <summary>
  /// Yields keys lazily in the same shape RegisterOverlayConstraint builds. A match requires the
  /// stored segment text to equal "from TO to", ignoring case through the dictionary's comparer.
  /// </summary>
  private static IEnumerable<string> BuildOverlayCandidateKeys(string lotType, string parcelNumber, string lineFrom, string lineTo)
  {
    string normalizedLayer = NormalizeLotTypeGroup(lotType);
    foreach (string lotKey in BuildLotKeys(parcelNumber))
    {
      if (!string.IsNullOrWhiteSpace(normalizedLayer))
      {
        yield return normalizedLayer + "::" + lotKey + "::" + lineFrom + " TO " + lineTo;
      }

      yield return lotKey + "::" + lineFrom + " TO " + lineTo;
    }
  }

  /// <summary>
  /// Returns the trimmed identifier, its normalized form and the normalized form with an "L"
  /// prefix, with duplicates removed ignoring case. For example, "Lot 5" gives "Lot 5", "5", "L5",
  /// and "12" gives "12", "L12". Blank input gives an empty list, so nothing is registered or
  /// looked up.
  /// </summary>
  private static List<string> BuildLotKeys(string lotIdentifier)
  {
    List<string> keys = new();
    if (!string.IsNullOrWhiteSpace(lotIdentifier))
    {
      keys.Add(lotIdentifier.Trim());
    }

    string normalized = NormalizeLotNumber(lotIdentifier);
    if (!string.IsNullOrWhiteSpace(normalized))
    {
      keys.Add(normalized);
      keys.Add("L" + normalized);
    }

    return keys.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
  }

  /// <summary>
  /// Strips a leading "lot" or "ot", ignoring case, along with the whitespace after it, then
  /// collapses internal whitespace runs to single spaces. For example, "LOT  12  A" becomes "12 A".
  /// </summary>
  private static string NormalizeLotNumber(string lotIdentifier)
  {
    if (string.IsNullOrWhiteSpace(lotIdentifier))
    {
      return string.Empty;
    }

    string compact = System.Text.RegularExpressions.Regex.Replace(lotIdentifier.Trim(), @"^(lot|ot)\s*", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    compact = System.Text.RegularExpressions.Regex.Replace(compact, @"\s+", " ");
    return compact.Trim();
  }

  /// <summary>
  /// Removes all whitespace, so "closed layer" becomes "closedlayer". Registration and lookup both
  /// go through this method, so their keys agree.
  /// </summary>
  private static string NormalizeLotTypeGroup(string layerName)
  {
    if (string.IsNullOrWhiteSpace(layerName))
    {
      return string.Empty;
    }

    return System.Text.RegularExpressions.Regex.Replace(layerName.Trim(), @"\s+", string.Empty);
  }

  /// <summary>
  /// Flattens every LDC boundary line except the tie line into one list. Each segment is named
  /// "From TO To". The distance comes from the line's text when it parses, otherwise from its
  /// coordinates.
  /// </summary>
  private static List<SegmentRecord> BuildOverlayBoundarySegments(
    IReadOnlyList<global::GalriNor.App.Services.Survey.LdcBoundaryData> ldcBoundaries)
  {
    List<SegmentRecord> segments = new();
    foreach (global::GalriNor.App.Services.Survey.LdcBoundaryData boundary in ldcBoundaries)
    {
      foreach (BoundaryLine line in boundary.Lines)
      {
        if (string.Equals(line.From, "BOU (P.O.B)", StringComparison.OrdinalIgnoreCase))
        {
          continue;
        }

        segments.Add(new SegmentRecord
        {
          LotNumber = boundary.LotNumber,
          Segment = (line.From?.Trim() ?? string.Empty) + " TO " + (line.To?.Trim() ?? string.Empty),
          NS = line.NS,
          Degrees = line.Degrees,
          Minutes = line.Minutes,
          EW = line.EW,
          Distance = DistanceMeters(line.Distance, line.FromX, line.FromY, line.ToX, line.ToY),
          FromX = line.FromX,
          FromY = line.FromY,
          ToX = line.ToX,
          ToY = line.ToY
        });
      }
    }

    return segments;
  }

  /// <summary>
  /// Drops each vertex that repeats the previous one within tolerance, then drops a last vertex
  /// that repeats the first, so the closing point is not counted twice. At precision 3 the
  /// tolerance is 10^-5. Above precision 4 the 10^-6 floor applies.
  /// </summary>
  private static List<CadPoint> GetClosedPolygonPoints(CadPolyline polygon, int precision)
  {
    List<CadPoint> points = new();
    double distanceTolerance = Math.Max(0.000001, Math.Pow(10, -(precision + 2)));

    foreach (CadPoint point in polygon.Vertices)
    {
      if (points.Count == 0 || !AreSamePoint(points[^1], point, distanceTolerance))
      {
        points.Add(point);
      }
    }

    if (points.Count > 1 && AreSamePoint(points[0], points[^1], distanceTolerance))
    {
      points.RemoveAt(points.Count - 1);
    }

    return points;
  }

  /// <summary>
  /// Compares each axis separately, so this is a square tolerance box rather than a circle.
  /// </summary>
  private static bool AreSamePoint(CadPoint left, CadPoint right, double tolerance)
  {
    return Math.Abs(left.PreciseX - right.PreciseX) <= tolerance
      && Math.Abs(left.PreciseY - right.PreciseY) <= tolerance;
  }

  /// <summary>
  /// Expects an azimuth in [0, 360). Exactly 90, 180 and 270 return bare two-letter text with no
  /// angle. An azimuth of 0 falls in the first branch and gives N 00° E.
  /// </summary>
  private static string FormatBearing(double angle, string format)
  {
    if (angle < 90)
    {
      return "N" + DecimalDegreesToDms(angle, format) + "E";
    }

    if (angle == 90)
    {
      return "NE";
    }

    if (angle > 90 && angle < 180)
    {
      return "S" + DecimalDegreesToDms(180 - angle, format) + "E";
    }

    if (angle == 180)
    {
      return "SE";
    }

    if (angle > 180 && angle < 270)
    {
      return "S" + DecimalDegreesToDms(angle - 180, format) + "W";
    }

    if (angle == 270)
    {
      return "SW";
    }

    return "N" + DecimalDegreesToDms(360 - angle, format) + "W";
  }

  /// <summary>
  /// An empty format falls back to minutes and seconds. Any format other than the seconds or
  /// decimal constants gives whole minutes. Rounding carries upward: for example, 56.999° in
  /// minutes form rounds to 60 minutes and prints "57°00'".
  /// </summary>
  private static string DecimalDegreesToDms(double angle, string format)
  {
    angle = (angle + 360) % 360;
    string bearingFormat = string.IsNullOrEmpty(format) ? OverlayBearingFormatMinutesSeconds : format;
    int deg = (int)angle;
    double minutesPart = angle - deg;

    if (bearingFormat == OverlayBearingFormatMinutesSeconds)
    {
      // Minutes are truncated and seconds are rounded. For example, 12.5° gives 30 minutes and 0
      // seconds, printing "12°30'00\"".
      int minutes = (int)(minutesPart * 60);
      int seconds = (int)Math.Round((minutesPart * 60 - minutes) * 60, MidpointRounding.ToEven);
      if (seconds >= 60)
      {
        seconds = 0;
        minutes += 1;
      }

      if (minutes >= 60)
      {
        minutes = 0;
        deg += 1;
      }

      return $"{deg:00}°{minutes:00}'{seconds:00}\"";
    }

    if (bearingFormat == OverlayBearingFormatDecimal)
    {
      return angle.ToString("F8", CultureInfo.InvariantCulture) + "°";
    }

    int minutesOnly = (int)Math.Round(minutesPart * 60, MidpointRounding.ToEven);
    if (minutesOnly >= 60)
    {
      deg += minutesOnly / 60;
      minutesOnly = minutesOnly % 60;
    }

    return $"{deg:00}°{minutesOnly:00}'";
  }

  /// <summary>
  /// Splits on the degree sign and the apostrophe. The first part holds the N/S letter followed by
  /// the degrees, which are padded to at least two digits. Text with fewer than three parts, such
  /// as the bare "NE" form, falls back to N 0 0 E.
  /// </summary>
  private static (string ns, string deg, string min, string ew) ParseBearing(string bearing)
  {
    var parts = bearing.Split(new[] { '°', '\'' }, StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length < 3 || parts[0].Length < 3)
    {
      return ("N", "0", "0", "E");
    }

    var ns = parts[0].Substring(0, 1);
    var degRaw = parts[0];
    var deg = degRaw.Substring(1, degRaw.Length - 1);
    return (ns, deg, parts[1], parts[2].Trim());
  }

  /// <summary>
  /// Precision is clamped to 0–10. The value is rounded to one extra digit, converted to decimal,
  /// then rounded to the final precision with banker's rounding. For example, 1234.5678 at
  /// precision 2 goes to 1234.568, then 1234.57, printing "1,234.57". The "N" format adds thousands
  /// separators, which ParseMeters accepts.
  /// </summary>
  private static string FormatMeters(double value, int precision)
  {
    precision = Math.Clamp(precision, 0, 10);
    double rounded = Math.Round(value, precision + 1);
    return Math.Round(
      decimal.Parse(
        rounded.ToString(OverlayDecimalFormat + (precision + 1), CultureInfo.InvariantCulture),
        CultureInfo.InvariantCulture),
      precision,
      MidpointRounding.ToEven)
      .ToString("N" + precision.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
  }

  /// <summary>
  /// Unparseable or blank text counts as 0. Callers treat 0 as "no distance".
  /// </summary>
  private static double ParseMeters(string value)
  {
    return TryParseLocalizedNumber(value, out double result) ? result : 0;
  }

  /// <summary>
  /// Falls back to the straight-line length between the endpoints when the text does not parse.
  /// </summary>
  private static double DistanceMeters(string value, double fromX, double fromY, double toX, double toY)
  {
    return TryParseLocalizedNumber(value, out double result)
      ? result
      : Math.Sqrt(Sq(toX - fromX) + Sq(toY - fromY));
  }

  /// <summary>
  /// Tries the invariant culture first, so text written by FormatMeters parses the same way
  /// everywhere. Only then does it try the current culture.
  /// </summary>
  private static bool TryParseLocalizedNumber(string value, out double result)
  {
    result = 0;
    if (string.IsNullOrWhiteSpace(value))
    {
      return false;
    }

    string normalized = value.Trim();
    if (double.TryParse(normalized, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result))
    {
      return true;
    }

    return double.TryParse(normalized, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out result);
  }

  /// <summary>
  /// Returns empty when either part is blank. The fitting step ignores lines with an empty key.
  /// </summary>
  private static string BuildOverlayGroupKey(string? lotNumber, string? segment)
  {
    if (string.IsNullOrWhiteSpace(lotNumber) || string.IsNullOrWhiteSpace(segment))
    {
      return string.Empty;
    }

    return lotNumber.Trim() + "::" + segment.Trim();
  }

  /// <summary>
  /// Swaps expected and replacement, ignoring case. Blank input is returned as is, and any other
  /// text is returned unchanged.
  /// </summary>
  private static string ReverseBearingLetter(string? bearingLetter, string expected, string replacement)
  {
    if (string.IsNullOrWhiteSpace(bearingLetter))
    {
      return bearingLetter!;
    }

    if (bearingLetter.Equals(expected, StringComparison.OrdinalIgnoreCase))
    {
      return replacement;
    }

    if (bearingLetter.Equals(replacement, StringComparison.OrdinalIgnoreCase))
    {
      return expected;
    }

    return bearingLetter;
  }

  /// <summary>
  /// Uses the first XData item with code 1000 that holds non-blank text. Parcels without one are
  /// grouped under "UNRESOLVED".
  /// </summary>
  private static string ReadParcelLotNumber(CadPolyline polygon)
  {
    foreach (var item in polygon.XData.Items)
    {
      if (item.Code == 1000 && !string.IsNullOrWhiteSpace(item.StringValue))
      {
        return item.StringValue.Trim();
      }
    }

    return "UNRESOLVED";
  }

  /// <summary>
  /// Shoelace formula, computed relative to the first vertex. The absolute value makes the result
  /// independent of winding. For example, a 10 × 10 square gives a sum of 200 and an area of 100.
  /// </summary>
  private static double ComputeSignedArea(CadPolyline polygon)
  {
    var points = polygon.Vertices;
    if (points.Count < 3)
    {
      return 0;
    }

    var x0 = points[0].PreciseX;
    var y0 = points[0].PreciseY;
    double sum = 0;
    for (int index = 0; index < points.Count; index++)
    {
      var p1 = points[index];
      var p2 = points[(index + 1) % points.Count];
      sum += ((p1.PreciseX - x0) * (p2.PreciseY - y0)) - ((p2.PreciseX - x0) * (p1.PreciseY - y0));
    }

    return Math.Abs(sum) / 2.0;
  }

  /// <summary>
  /// Handles are read as hex first, so "1A" gives 26. Anything that parses as neither hex nor
  /// decimal gets long.MaxValue and sorts last.
  /// </summary>
  private static long ParseHandleValue(CadPolyline polygon)
  {
    if (!long.TryParse(polygon.Handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long handleValue))
    {
      return long.TryParse(polygon.Handle, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsedDecimal)
        ? parsedDecimal
        : long.MaxValue;
    }

    return handleValue;
  }

  private static bool MatchesLotTypeGroup(CadPolyline polygon, string lotTypeGroup)
  {
    return string.Equals(polygon.LayerName, lotTypeGroup, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Maps any angle into [0, 360). For example, -30 gives 330 and 370 gives 10.
  /// </summary>
  private static double NormalizeDegrees(double angle)
  {
    double normalized = angle % 360;
    return normalized < 0 ? normalized + 360 : normalized;
  }

  /// <summary>
  /// Uses banker's rounding, the same rounding as the other distance and area formatting.
  /// </summary>
  private static double Round(double value, int precision)
  {
    return Math.Round(value, precision, MidpointRounding.ToEven);
  }

  private static double Sq(double value)
  {
    return value * value;
  }

  /// <summary>
  /// Mutable working record for one boundary line. It holds display text and a raw numeric distance
  /// side by side, plus the group key and target that only the fitting step reads.
  /// </summary>
  private sealed class LineData
  {
    public string From { get; set; } = string.Empty;

    public string To { get; set; } = string.Empty;

    public string NS { get; set; } = string.Empty;

    public string Degrees { get; set; } = string.Empty;

    public string Minutes { get; set; } = string.Empty;

    public string EW { get; set; } = string.Empty;

    public string Distance { get; set; } = string.Empty;

    /// <summary>
    /// Unrounded distance. It is kept in step with Distance by ApplyLineDistance and by the
    /// constraint code.
    /// </summary>
    public double NumericDistance { get; set; }

    public double FromY { get; set; }

    public double FromX { get; set; }

    public double ToY { get; set; }

    public double ToX { get; set; }

    public string Adjoining { get; set; } = "HWP";

    public string Source { get; set; } = "calculated";

    /// <summary>
    /// Mother lot and segment joined by "::". Null or empty means the line takes no part in group
    /// fitting.
    /// </summary>
    public string? OverlayGroupKey { get; set; }

    /// <summary>
    /// Combined distance that all lines in the same group must sum to. Zero disables fitting for
    /// the line.
    /// </summary>
    public double OverlayTargetDistance { get; set; }
  }

  /// <summary>
  /// One LDC boundary line reduced to its lot, its "From TO To" name, its bearing parts, its
  /// distance and its endpoints.
  /// </summary>
  private sealed class SegmentRecord
  {
    public string? LotNumber { get; set; }

    public string? Segment { get; set; }

    public string? NS { get; set; }

    public string? Degrees { get; set; }

    public string? Minutes { get; set; }

    public string? EW { get; set; }

    public double Distance { get; set; }

    public double FromX { get; set; }

    public double FromY { get; set; }

    public double ToX { get; set; }

    public double ToY { get; set; }
  }

  /// <summary>
  /// Bearing and distances taken from one overlaying segment of a block in the overlay file,
  /// together with the mother lot and segment it belongs to.
  /// </summary>
  private sealed class OverlayConstraint
  {
    public string? NS { get; set; }

    public string? Degrees { get; set; }

    public string? Minutes { get; set; }

    public string? EW { get; set; }

    /// <summary>
    /// The overlay's original distance. It replaces the measured distance only when the two differ
    /// by no more than minDistance.
    /// </summary>
    public double Distance { get; set; }

    public string? MotherLotNumber { get; set; }

    public string? BoundarySegment { get; set; }

    /// <summary>
    /// The block's total distance, or the original distance when the block has none.
    /// </summary>
    public double TargetDistance { get; set; }
  }

  /// <summary>
  /// One exported parcel. Area is the rounded absolute polygon area.
  /// </summary>
  private sealed class LotRecord
  {
    public string BlockNumber { get; set; } = string.Empty;

    public string LotType { get; set; } = string.Empty;

    public double Area { get; set; }

    public List<ExportLine> Lines { get; set; } = new();
  }

  /// <summary>
  /// Serialized form of a line: LineData without its working-only fields.
  /// </summary>
  private sealed class ExportLine
  {
    public string From { get; set; } = string.Empty;

    public string To { get; set; } = string.Empty;

    public string NS { get; set; } = string.Empty;

    public string Degrees { get; set; } = string.Empty;

    public string Minutes { get; set; } = string.Empty;

    public string EW { get; set; } = string.Empty;

    public string Distance { get; set; } = string.Empty;

    public double FromY { get; set; }

    public double FromX { get; set; }

    public double ToY { get; set; }

    public double ToX { get; set; }

    public string Adjoining { get; set; } = string.Empty;

    public string Source { get; set; } = string.Empty;
  }
}
