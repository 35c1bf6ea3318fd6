/*
 * Turns surveyed parcel courses into traverse coordinates, closure figures, preview sketches and
 * CAD entities. Each course is a row with from and to station names, a quadrant bearing (N or S,
 * degrees, minutes, E or W) and a distance. Text lines are parsed into row snapshots and formatted
 * back. CalculateLdc chains the rows into Coordinate courses, traverses them from a start point
 * and, when a target area is requested, tries each reconstruction strategy in turn, writing the
 * chosen coordinates into a copy of the rows. Rows are immutable records replaced with
 * with-expressions in a working list, while per-course residuals are stored on the mutable
 * Coordinate objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using CadImport;
using Localization;
using Platform;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey;
using ControlPoint = Platform.TraverseSolver.ControlPoint;
using Point2D = Platform.PolylineMath.Point2D;

namespace Boundary;

/// <summary>
/// Has no instance fields, so each call depends only on its arguments and the shared compiled
/// bearing pattern.
/// </summary>
public sealed class LdcReconstructor
{
    public const string ParcelBoundaryLayer = "ParcelBdry";
    public const string ParcelTielineLayer = "ParcelTieline";
    public const string ReconstructionParcelLayer = "LdcReconstructionParcel";
    public const string ReconstructionTieLineLayer = "LdcReconstructionTieLine";
    /// <summary>
    /// Returned by ReadTraversePrecision when the sidecar gives no usable value.
    /// </summary>
    public const int DefaultTraversePrecision = 3;
    /// <summary>
    /// Returned by ReadCoordinatePrecision when the sidecar gives no usable value.
    /// </summary>
    public const int DefaultCoordinatePrecision = 2;
    /// <summary>
    /// Passed as the tolerance to IsTargetArea, so an area passes when it is within 0.5 of the
    /// target. For example, 1249.6 passes against 1250 but 1249.4 does not.
    /// </summary>
    private const int AreaDecimals = 0;
    /// <summary>
    /// Largest ring of the search grid used by ApplyFixedPoints. Ring d holds 8·d offsets, so
    /// radius 5 gives 8·(1+2+3+4+5) = 120 candidate moves per run of vertices.
    /// </summary>
    private const int SearchRadius = 5;
    /// <summary>
    /// Caps the number of greedy improvement rounds in ApplyFixedPoints, so the search ends even if
    /// every round keeps finding a better score.
    /// </summary>
    private const int MaxSearchRounds = 100;

    /// <summary>
    /// TryParseBearing reads four capture groups from this pattern: group 1 is the N/S letter,
    /// group 2 the degrees, group 3 the minutes and group 4 the E/W letter.
    /// </summary>
    private static readonly Regex BearingTokenRegex = new(
        StringTable.CCy(),
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Parses the stored value as an invariant-culture integer and clamps it to 0–10. For example,
    /// "12" gives 10 and "-1" gives 0. A missing key or text that is not an integer gives
    /// DefaultTraversePrecision.
    /// </summary>
    public static int ReadTraversePrecision(CadNodSidecarData? sidecar)
    {
        if (!SidecarStore.CollectStringValues(sidecar, StringTable.pl()).TryGetValue(StringTable.BNz(), out var raw)
            || !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
        {
            return DefaultTraversePrecision;
        }

        // The upper bound of 10 stays below the 15-digit limit of Math.Round used later.
        return Math.Clamp(value, 0, 10);
    }

    /// <summary>
    /// Same lookup as ReadTraversePrecision under a different key, with DefaultCoordinatePrecision
    /// as the fallback and the same 0–10 clamp.
    /// </summary>
    public static int ReadCoordinatePrecision(CadNodSidecarData? sidecar)
    {
        if (!SidecarStore.CollectStringValues(sidecar, StringTable.pl()).TryGetValue(StringTable.BnF(), out var raw)
            || !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
        {
            return DefaultCoordinatePrecision;
        }

        return Math.Clamp(value, 0, 10);
    }

    /// <summary>
    /// Each non-blank line becomes one row with empty northing and easting and Fixed set to false.
    /// Any parse failure is rethrown as a FormatException carrying the 1-based line number, with
    /// the original exception as the inner exception.
    /// </summary>
    public IReadOnlyList<LdcReconstructionRowSnapshot> ParseRows(string rawText)
    {
        if (string.IsNullOrWhiteSpace(rawText))
            throw new FormatException(StringTable.CCA());

        var rows = new List<LdcReconstructionRowSnapshot>();
        var lines = rawText.Split(new[] { StringTable.bTe(), StringTable.bjk() }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (var index = 0; index < lines.Length; index++)
        {
            try
            {
                var parsed = ParseCourseLine(lines[index]);
                rows.Add(ParseRow(parsed, fixedRow: false));
            }
            catch (Exception ex)
            {
                throw new FormatException(StringTable.CCa() + (index + 1) + StringTable.aRH(), ex);
            }
        }

        // Reports the same message as blank input when no row was produced.
        if (rows.Count == 0)
            throw new FormatException(StringTable.CCA());

        return rows;
    }

    /// <summary>
    /// Rows with all course fields blank are skipped. Every other row must have all seven course
    /// fields and survive a round trip through ParseCourseLine, so the output is normalized (for
    /// example, single-digit degrees padded to two digits). A partly filled row throws rather than
    /// being skipped.
    /// </summary>
    public string FormatRowsText(IEnumerable<LdcReconstructionRowSnapshot> rows)
    {
        var lines = new List<string>();
        foreach (var row in rows.Where(HasUsefulCourseData))
        {
            if (!TryParseCourseLine(row, out var course, out var message))
                throw new FormatException(StringTable.CCB() + row.From + StringTable.BBk() + row.To + StringTable.CCb() + message);

            // The null-forgiving operator holds because TryParseCourseLine sets course whenever it
            // returns true.
            lines.Add(FormatCourse(course!));
        }

        if (lines.Count == 0)
            throw new InvalidOperationException(StringTable.CCC());

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Builds a station-to-next-station map and a station-to-coordinates map from every row except
    /// the bou() row. It then walks the chain from a start station and emits one line per station
    /// with its northing and easting, stopping when the walk returns to the start. It throws when a
    /// visited station has no coordinates.
    /// </summary>
    public string FormatTraverseText(IEnumerable<LdcReconstructionRowSnapshot> rows)
    {
        var usefulRows = rows
            .Where(static row => !string.Equals(row.From.Trim(), StringTable.bou(), StringComparison.OrdinalIgnoreCase))
            .Where(static row => !string.IsNullOrWhiteSpace(row.From) && !string.IsNullOrWhiteSpace(row.To))
            .ToList();
        var byFrom = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var coordinates = new Dictionary<string, (string Northing, string Easting)>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in usefulRows)
        {
            // When two rows share a From station, the first row's To wins.
            if (!byFrom.ContainsKey(row.From.Trim()))
                byFrom[row.From.Trim()] = row.To.Trim();

            // When two rows share a From station, the last row that has both coordinates wins.
            if (!string.IsNullOrWhiteSpace(row.Northing) && !string.IsNullOrWhiteSpace(row.Easting))
                coordinates[row.From.Trim()] = (row.Northing.Trim(), row.Easting.Trim());
        }

        if (byFrom.Count == 0)
            throw new InvalidOperationException(StringTable.CCc());

        // The start is the To station of the bou() row when that station also appears as a From.
        // Otherwise the walk starts at the first key in the map.
        var first = rows.FirstOrDefault(static row => string.Equals(row.From.Trim(), StringTable.bou(), StringComparison.OrdinalIgnoreCase))?.To.Trim();
        var start = !string.IsNullOrWhiteSpace(first) && byFrom.ContainsKey(first) ? first! : byFrom.Keys.First();
        var current = start;
        var lines = new List<string>();
        // The loop bound stops chains that never return to the start. For example, with A→B, B→C
        // and C→B starting at A, it emits A, B and C, then leaves after three steps without an
        // error.
        for (var i = 0; i < byFrom.Count; i++)
        {
            if (!coordinates.TryGetValue(current, out var position))
                throw new InvalidOperationException(StringTable.CCD() + current + StringTable.CCd());

            lines.Add(current + StringTable.BBj() + position.Northing + StringTable.BBj() + position.Easting);
            if (!byFrom.TryGetValue(current, out var next) || string.IsNullOrWhiteSpace(next))
                throw new InvalidOperationException(StringTable.CCE());

            current = next.Trim();
            if (current.Equals(start, StringComparison.OrdinalIgnoreCase))
                break;
        }

        if (lines.Count == 0)
            throw new InvalidOperationException(StringTable.CCe());

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Returns a Failure result only when the rows cannot be chained into a closed set of courses.
    /// Otherwise the result reports success, and any reconstruction problem travels in the message,
    /// with the rows still carrying the plain traverse coordinates written first.
    /// </summary>
    public LdcCalculationResult CalculateLdc(LdcReconstructionRequest request)
    {
        var coordinatePrecision = ClampSolvePrecision(request);
        // The distance precision is clamped separately from the coordinate precision. It sets how
        // many decimals course distances are rounded to and compared at.
        var distancePrecision = Math.Clamp(request.TraverseDistancePrecision, 0, 10);
        if (!TryCreateSolverCourses(
                request,
                coordinatePrecision,
                distancePrecision,
                out var rowIndices,
                out var courses,
                out var startEast,
                out var startNorth,
                out var error))
        {
            // Uses a generic message when the course builder failed without setting one.
            return LdcCalculationResult.Failure(error ?? StringTable.CCF(), request.Rows);
        }

        // Works on a copy so request.Rows is never replaced. Updated records are stored only in
        // this list.
        var rows = request.Rows.ToList();
        // The traverse result repeats the first vertex at the end. rowIndices[i] names the row of
        // vertex i, so the extra last vertex is never written to a row.
        var fromWithDup = PolylineMath.TraverseRoundedTo(courses, startEast, startNorth, coordinatePrecision);
        // With replaceEditable set, rows marked Fixed that already hold parseable coordinates keep
        // their text. Only the other rows receive traversed values.
        WriteSolvedCoordinatesToRows(rows, rowIndices, fromWithDup, coordinatePrecision, replaceEditable: true);
        var beforeMetric = BuildMetric(fromWithDup);
        // Checks whether each rounded leg reproduces its course bearing and distance at the given
        // precisions. This is the baseline reported when no reconstruction runs or succeeds.
        var beforeClosureOk = TraverseValidator.MatchesLegs(fromWithDup, courses, distancePrecision, coordinatePrecision);

        string? verificationMessage = null;
        // Reconstruction runs only when requested and a target area is entered. The strategies are
        // tried in order, and the first that applies supplies the metric.
        if (request.ReconstructLdc && !string.IsNullOrWhiteSpace(request.TargetArea))
        {
            // The target must be a positive whole number in the current culture, with thousands
            // separators allowed. For example, "1,250" reads as 1250 under en-US, while "1250.5"
            // is rejected with a message.
            if (!int.TryParse(
                    request.TargetArea.Trim(),
                    NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands,
                    CultureInfo.CurrentCulture,
                    out var targetArea) || targetArea <= 0)
            {
                verificationMessage = StringTable.CCf();
            }
            else if (!TryBuildFixedPoints(rows, rowIndices, coordinatePrecision, out var fixedPoints, out var fixedError))
            {
                verificationMessage = fixedError;
            }
            else if (!ValidateCourseClosure(courses, fixedPoints, distancePrecision, out var courseClosureError))
            {
                verificationMessage = courseClosureError;
            }
            else if (TryRunCalcCompatibleRecord(courses, fixedPoints, targetArea, AreaDecimals, coordinatePrecision, distancePrecision, out var calcMetric, out var calcMessage))
            {
                beforeMetric = calcMetric;
                beforeClosureOk = string.IsNullOrWhiteSpace(calcMessage);
                verificationMessage = calcMessage;
            }
            else if (TryRunExhaustiveRecord(rows, rowIndices, courses, fixedPoints, targetArea, AreaDecimals, coordinatePrecision, distancePrecision, out var exhaustiveMetric))
            {
                beforeMetric = exhaustiveMetric;
                beforeClosureOk = true;
            }
            else
            {
                // Stores per-course angle and distance residuals from the current row coordinates
                // on the courses, or resets them, before the solver runs.
                TryUpdateRowsInPlace(rows, rowIndices, courses);
                // The control-point solver is used only when more than one fixed vertex exists.
                // Otherwise the plain solver starts from the computed start point.
                var result = fixedPoints.Count > 1
                    ? TraverseSolver.SolveWithControlPoints(courses, targetArea, startEast, startNorth, fixedPoints, distancePrecision, coordinatePrecision, AreaDecimals)
                    : TraverseSolver.Solve(courses, targetArea, startEast, startNorth, distancePrecision, coordinatePrecision, AreaDecimals);
                // The solution is accepted only when every leg matches, the area is within 0.5 of
                // the target, and both closure components are at most 0.01.
                if (result.Success && result.VerticesWithDupLast is not null
                    && TraverseValidator.MatchesLegs(result.VerticesWithDupLast, courses, distancePrecision, coordinatePrecision)
                    && IsTargetArea(result.Area, targetArea)
                    && Math.Abs(result.ClosureE) <= 0.01
                    && Math.Abs(result.ClosureN) <= 0.01)
                {
                    // Nudges the non-frozen solver vertices on a grid to remove remaining leg
                    // mismatches and area error before writing them to the rows.
                    var recordedWithDup = ApplyFixedPoints(result.VerticesWithDupLast, courses, fixedPoints, targetArea, coordinatePrecision, distancePrecision);
                    WriteSolvedCoordinatesToRows(rows, rowIndices, recordedWithDup, coordinatePrecision, replaceEditable: true);
                    beforeMetric = BuildMetric(recordedWithDup);
                    beforeClosureOk = true;
                }
                else
                {
                    // On failure the rows keep the plain traverse coordinates written earlier, and
                    // the solver's message is reported.
                    verificationMessage = result.Message;
                }
            }
        }

        // Success is always true here. The message is the verification message if any; otherwise
        // it depends on whether the final closure check passed. Preview lines are built from the
        // updated rows.
        return new LdcCalculationResult(
            true,
            verificationMessage ?? (beforeClosureOk ? StringTable.CCg() : StringTable.CCG()),
            rows,
            beforeMetric.Area,
            beforeMetric.ClosureNorthing,
            beforeMetric.ClosureEasting,
            beforeMetric.LinearError,
            BuildReconstructionLines(rows, request.DrawTieLine, request));
    }

    /// <summary>
    /// Keeps the coordinate precision within 0–10, which also keeps later Round calls within their
    /// 0–15 clamp.
    /// </summary>
    private static int ClampSolvePrecision(LdcReconstructionRequest request)
        => Math.Clamp(request.CoordinatePrecision, 0, 10);

    /// <summary>
    /// Returns a copy in the same order after recomputing the bearing and distance of the courses
    /// that touch the edited vertex from the rows' coordinates. An out-of-range index returns the
    /// copy unchanged.
    /// </summary>
    public IReadOnlyList<LdcReconstructionRowSnapshot> NormalizeRowOrder(
        IReadOnlyList<LdcReconstructionRowSnapshot> rows,
        int vertexIndex,
        bool fixMovedVertex)
    {
        var edited = rows.ToList();
        if (vertexIndex < 0 || vertexIndex >= edited.Count)
            return edited;

        // The bou() row is never marked fixed, because it is not a parcel vertex.
        if (fixMovedVertex && !string.Equals(edited[vertexIndex].From.Trim(), StringTable.bou(), StringComparison.OrdinalIgnoreCase))
        {
            edited[vertexIndex] = edited[vertexIndex] with { Fixed = true };
        }

        // The previous row's course ends at the moved vertex, so its bearing and distance follow
        // the new coordinates.
        if (vertexIndex > 0)
            TryUpdateCourseFromCoordinates(edited, vertexIndex - 1, vertexIndex);

        // The moved vertex's own course to the next row is recomputed as well, unless it leads
        // back to the start token, which is handled below.
        if (!edited[vertexIndex].To.Trim().Equals(StringTable.JL(), StringComparison.OrdinalIgnoreCase) && vertexIndex + 1 < edited.Count)
            TryUpdateCourseFromCoordinates(edited, vertexIndex, vertexIndex + 1);

        // When the moved vertex's course leads to JL(), the course is recomputed toward the row
        // whose From is JL(), not toward the next row.
        if (edited[vertexIndex].To.Trim().Equals(StringTable.JL(), StringComparison.OrdinalIgnoreCase))
        {
            var startIndex = edited.FindIndex(static row => row.From.Trim().Equals(StringTable.JL(), StringComparison.OrdinalIgnoreCase));
            // Nothing is recomputed when no such row exists, or when the moved row is itself that
            // row.
            if (startIndex >= 0 && startIndex != vertexIndex)
                TryUpdateCourseFromCoordinates(edited, vertexIndex, startIndex);
        }

        return edited;
    }

    /// <summary>
    /// Vertices come from every non-bou() row whose northing and easting both parse, in row order.
    /// Fewer than two vertices fail without touching the drawing. The polyline, and the tie line
    /// when requested, are added in a single undoable call.
    /// </summary>
    public LdcParcelCreationResult CreateParcelEntities(CadDrawing drawing, LdcReconstructionRequest request)
    {
        var vertices = request.Rows
            .Where(static row => !string.Equals(row.From.Trim(), StringTable.bou(), StringComparison.OrdinalIgnoreCase))
            .Where(static row => TryParseDouble(row.Northing, out _) && TryParseDouble(row.Easting, out _))
            .Select(static row => ToScPoint(row))
            .ToList();
        if (vertices.Count < 2)
            return LdcParcelCreationResult.Failure(StringTable.CCH());

        // Both layers are ensured before any entity refers to them.
        LayerStandards.GetOrCreateLayer(drawing, StringTable.bhK());
        LayerStandards.GetOrCreateLayer(drawing, StringTable.bhk());

        var parcel = new ScPolyline(vertices, StringTable.bhK(), StringTable.bHx(), StringTable.bHv(), -1f, true, 0f, null, null);
        // Tags the polyline with extended data recording its kind, the vertex count and the
        // tie-point description.
        parcel.SetXData(CreateXData(StringTable.CCh(), request, vertices.Count));
        var entities = new List<ScEntity> { parcel };
        // The tie line is drawn only when requested and both tie coordinates parse. It runs from
        // the tie point to the first vertex.
        if (request.DrawTieLine && TryParseDouble(request.TiePointNorthing, out var northing) && TryParseDouble(request.TiePointEasting, out var easting))
        {
            // X is easting and Y is northing, matching ToScPoint.
            var tieLine = new ScLine(new ScPoint(easting, northing, 0), vertices[0], StringTable.bhk(), StringTable.bHx(), StringTable.bHv(), -1f);
            tieLine.SetXData(CreateXData(StringTable.CCI(), request, 2));
            entities.Add(tieLine);
        }

        drawing.AddEntitiesWithUndo(entities, StringTable.CCi());
        return new LdcParcelCreationResult(true, StringTable.CCJ() + vertices.Count, entities);
    }

    /// <summary>
    /// Builds one segment from each vertex to the next, wrapping the last vertex back to the first,
    /// so n vertices give n segments. Two vertices give A→B and B→A, and a single vertex gives no
    /// parcel segment. The tie segment is flagged so the preview can draw it differently.
    /// </summary>
    public static IReadOnlyList<ISketchSegment> BuildReconstructionLines(
        IReadOnlyList<LdcReconstructionRowSnapshot> rows,
        bool drawTieLine,
        LdcReconstructionRequest request)
    {
        var vertices = rows.Where(static row => !string.Equals(row.From.Trim(), StringTable.bou(), StringComparison.OrdinalIgnoreCase))
            .Where(static row => TryParseDouble(row.Northing, out _) && TryParseDouble(row.Easting, out _))
            .Select(static row => ToScPoint(row))
            .ToList();

        var lines = new List<ISketchSegment>();
        for (var index = 0; index < vertices.Count; index++)
        {
            var start = vertices[index];
            var end = vertices[(index + 1) % vertices.Count];
            if (vertices.Count > 1)
                lines.Add(new ISketchSegment(start.PreciseX, start.PreciseY, end.PreciseX, end.PreciseY, false));
        }

        if (drawTieLine && vertices.Count > 0
            && TryParseDouble(request.TiePointNorthing, out var northing)
            && TryParseDouble(request.TiePointEasting, out var easting))
        {
            lines.Add(new ISketchSegment(easting, northing, vertices[0].PreciseX, vertices[0].PreciseY, true));
        }

        // All segments are fitted into a 404 by 477 box with an 18-unit margin.
        return ScalePreviewLines(lines, width: 404, height: 477, padding: 18);
    }

    /// <summary>
    /// Applies one uniform scale so shapes are not distorted. For data 100 wide and 50 high, the
    /// scale is min(368/100, 441/50) = 3.68. The minimum corner maps to (18, 459), because Y is
    /// flipped to grow downward. Content sits against the left and bottom margins rather than being
    /// centred.
    /// </summary>
    private static IReadOnlyList<ISketchSegment> ScalePreviewLines(IReadOnlyList<ISketchSegment> lines, double width, double height, double padding)
    {
        if (lines.Count == 0)
            return Array.Empty<ISketchSegment>();

        var minX = lines.Min(static line => Math.Min(line.X1, line.X2));
        var maxX = lines.Max(static line => Math.Max(line.X1, line.X2));
        var minY = lines.Min(static line => Math.Min(line.Y1, line.Y2));
        var maxY = lines.Max(static line => Math.Max(line.Y1, line.Y2));
        // The tiny floor avoids dividing by zero when all points share an X or a Y value.
        var dataWidth = Math.Max(maxX - minX, 0.000001);
        var dataHeight = Math.Max(maxY - minY, 0.000001);
        var scale = Math.Min((width - padding * 2) / dataWidth, (height - padding * 2) / dataHeight);

        return lines
            .Select(line => new ISketchSegment(
                padding + (line.X1 - minX) * scale,
                height - (padding + (line.Y1 - minY) * scale),
                padding + (line.X2 - minX) * scale,
                height - (padding + (line.Y2 - minY) * scale),
                line.IsTieLine))
            .ToList();
    }

    /// <summary>
    /// Collects a course from every row except blank and bou() rows, chooses a start station and
    /// position, then follows From→To links from that station. The outputs are aligned: courses[i]
    /// leaves vertex i, whose row is rowIndices[i]. Any bad row, fewer than three courses, a
    /// duplicate From, a broken link, or a chain that does not close fails with an error.
    /// </summary>
    private static bool TryCreateSolverCourses(
        LdcReconstructionRequest request,
        int coordinatePrecision,
        int distancePrecision,
        out List<int> rowIndices,
        out List<Coordinate> courses,
        out double startEast,
        out double startNorth,
        out string? error)
    {
        rowIndices = [];
        courses = [];
        startEast = 0;
        startNorth = 0;
        error = null;

        var rawCourses = new List<(int RowIndex, LdcReconstructionRowSnapshot Row, Coordinate Course)>();
        for (var index = 0; index < request.Rows.Count; index++)
        {
            var row = request.Rows[index];
            var from = row.From.Trim();
            var to = row.To.Trim();
            if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to))
                continue;

            if (from.Equals(StringTable.bou(), StringComparison.OrdinalIgnoreCase))
                continue;

            if (!TryCreateCourse(row, distancePrecision, out var course, out error))
                return false;

            if (course is null)
            {
                error = StringTable.CCB() + row.From + StringTable.BBk() + row.To + StringTable.CCj();
                return false;
            }

            rawCourses.Add((index, row, course));
        }

        if (rawCourses.Count < 3)
        {
            error = StringTable.CCK();
            return false;
        }

        // The first course row's station is the default start, replaced by the first fixed row
        // that has both coordinates.
        var startFrom = rawCourses[0].Row.From.Trim();
        foreach (var item in rawCourses)
        {
            var row = item.Row;
            if (row.Fixed && TryParseDouble(row.Northing, out var fixedNorth) && TryParseDouble(row.Easting, out var fixedEast))
            {
                startFrom = row.From.Trim();
                startEast = Round(fixedEast, coordinatePrecision);
                startNorth = Round(fixedNorth, coordinatePrecision);
                break;
            }
        }

        // The test is on the values, so a fixed start at exactly 0,0 also enters this branch. Here
        // the start is derived by running the bou() row's course from the tie point.
        if (startEast == 0 && startNorth == 0
            && TryParseDouble(request.TiePointNorthing, out var tieNorth)
            && TryParseDouble(request.TiePointEasting, out var tieEast)
            && TryFindCourse(request.Rows, startFrom, distancePrecision, out var firstCourse)
            && firstCourse is not null)
        {
            // The angle is used as an azimuth from north toward east: east gains distance·sin and
            // north gains distance·cos. For example, distance 10 at angle 0 adds 10 to the
            // northing. LatitudeRadians holds the course distance.
            var angle = CoordinateConverter.ToRadians(firstCourse.LatitudeHemisphere, firstCourse.LatitudeDegrees, firstCourse.LatitudeMinutes, firstCourse.LongitudeHemisphere);
            startEast = Round(tieEast + firstCourse.LatitudeRadians * Math.Sin(angle), coordinatePrecision);
            startNorth = Round(tieNorth + firstCourse.LatitudeRadians * Math.Cos(angle), coordinatePrecision);
        }

        var courseByFrom = new Dictionary<string, (int RowIndex, LdcReconstructionRowSnapshot Row, Coordinate Course)>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in rawCourses)
        {
            // Each station may start only one course. Otherwise the From→To chain would be
            // ambiguous.
            if (!courseByFrom.TryAdd(item.Row.From.Trim(), item))
            {
                error = StringTable.CCk() + item.Row.From + StringTable.CCL();
                return false;
            }
        }

        var current = startFrom;
        // Takes exactly one step per course. With A→B, B→A and C→A starting at A, the walk goes A,
        // B, A and ends at B, so the closure check below rejects the sub-loop.
        for (var i = 0; i < rawCourses.Count; i++)
        {
            if (!courseByFrom.TryGetValue(current, out var item))
            {
                error = StringTable.CCl() + current + StringTable.bKp();
                return false;
            }

            rowIndices.Add(item.RowIndex);
            courses.Add(item.Course);
            current = item.Row.To.Trim();
        }

        if (!current.Equals(startFrom, StringComparison.OrdinalIgnoreCase))
        {
            error = StringTable.CCM();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Requires all five bearing and distance fields. Only the first letter of the N/S and E/W
    /// fields counts, case-insensitively, so "north" reads as N. Degrees must be an integer from 0
    /// to 90 and minutes from 0 to 59 in the current culture. The distance is not range-checked.
    /// </summary>
    private static bool TryCreateCourse(LdcReconstructionRowSnapshot row, int precision, out Coordinate? course, out string? error)
    {
        course = null;
        error = null;
        var ns = row.Ns.Trim();
        var ew = row.Ew.Trim();
        var degreesText = row.Degrees.Trim();
        var minutesText = row.Minutes.Trim();
        var distanceText = row.Distance.Trim();

        if (ns.Length == 0 || ew.Length == 0 || degreesText.Length == 0 || minutesText.Length == 0 || distanceText.Length == 0)
        {
            error = StringTable.CCm();
            return false;
        }

        var nsChar = char.ToUpperInvariant(ns[0]);
        var ewChar = char.ToUpperInvariant(ew[0]);
        if (nsChar is not ('N' or 'S'))
        {
            error = StringTable.CCN() + row.From + StringTable.BBk() + row.To + StringTable.CCn();
            return false;
        }

        if (ewChar is not ('E' or 'W'))
        {
            error = StringTable.CCO() + row.From + StringTable.BBk() + row.To + StringTable.CCo();
            return false;
        }

        // Integer style rejects decimal degrees such as "45.5".
        if (!int.TryParse(degreesText, NumberStyles.Integer, CultureInfo.CurrentCulture, out var degrees) || degrees is < 0 or > 90)
        {
            error = StringTable.CCP() + row.From + StringTable.BBk() + row.To + StringTable.CCp();
            return false;
        }

        if (!int.TryParse(minutesText, NumberStyles.Integer, CultureInfo.CurrentCulture, out var minutes) || minutes is < 0 or > 59)
        {
            error = StringTable.CCQ() + row.From + StringTable.BBk() + row.To + StringTable.CCq();
            return false;
        }

        if (!TryParseDouble(distanceText, out var distance))
        {
            error = StringTable.CCR() + row.From + StringTable.BBk() + row.To + StringTable.blZ();
            return false;
        }

        // The course stores its distance in LatitudeRadians, rounded with banker's rounding. For
        // example, 0.125 at precision 2 becomes 0.12.
        course = new Coordinate
        {
            LatitudeHemisphere = nsChar,
            LongitudeHemisphere = ewChar,
            LatitudeDegrees = degrees,
            LatitudeMinutes = minutes,
            LatitudeRadians = Math.Round(distance, precision, MidpointRounding.ToEven)
        };
        return true;
    }

    /// <summary>
    /// Each fixed row becomes a control point indexed by its position in traverse order, not its
    /// row index. Coordinates are rounded to the coordinate precision. A fixed row without
    /// parseable coordinates fails, naming its From station or, when that is blank, its 1-based
    /// position.
    /// </summary>
    private static bool TryBuildFixedPoints(
        List<LdcReconstructionRowSnapshot> rows,
        IReadOnlyList<int> rowIndices,
        int precision,
        out List<ControlPoint> fixedPoints,
        out string? error)
    {
        fixedPoints = [];
        error = null;
        for (var i = 0; i < rowIndices.Count; i++)
        {
            var row = rows[rowIndices[i]];
            if (!row.Fixed)
                continue;

            if (!TryParseDouble(row.Northing, out var north) || !TryParseDouble(row.Easting, out var east))
            {
                error = StringTable.CCS() + (string.IsNullOrWhiteSpace(row.From) ? StringTable.CCr() + (i + 1) : row.From) + StringTable.CCs();
                return false;
            }

            fixedPoints.Add(new ControlPoint(i, Round(east, precision), Round(north, precision)));
        }

        return true;
    }

    /// <summary>
    /// Checks only courses whose start and end vertices are both fixed. The bearing computed from
    /// their coordinates must match the recorded quadrant, degrees and minutes exactly, and the
    /// distance must match after rounding both sides to distancePrecision.
    /// </summary>
    private static bool ValidateCourseClosure(
        IReadOnlyList<Coordinate> courses,
        IReadOnlyList<ControlPoint> fixedPoints,
        int distancePrecision,
        out string? error)
    {
        error = null;
        var byIndex = fixedPoints
            .GroupBy(static point => point.Index)
            .ToDictionary(static group => group.Key, static group => group.First());
        for (var i = 0; i < courses.Count; i++)
        {
            // The last course ends at vertex 0. With fixed vertices 0 and n−1, only the final
            // course is checked.
            var next = (i + 1) % courses.Count;
            if (!byIndex.TryGetValue(i, out var start) || !byIndex.TryGetValue(next, out var end))
                continue;

            var deltaE = end.Easting - start.Easting;
            var deltaN = end.Northing - start.Northing;
            var actual = CoordinateConverter.ToDegreesMinutes(deltaE, deltaN);
            var course = courses[i];
            if (actual.Item1 != char.ToUpperInvariant(course.LatitudeHemisphere)
                || actual.Item4 != char.ToUpperInvariant(course.LongitudeHemisphere)
                || actual.Item2 != course.LatitudeDegrees
                || actual.Item3 != course.LatitudeMinutes)
            {
                error = StringTable.CCT() + (i + 1) + StringTable.CCt()
                    + course.LatitudeHemisphere + course.LatitudeDegrees.ToString() + StringTable.bDQ() + course.LatitudeMinutes.ToString() + course.LongitudeHemisphere
                    + StringTable.CCU()
                    + actual.Item1 + actual.Item2.ToString() + StringTable.bDQ() + actual.Item3.ToString() + actual.Item4
                    + StringTable.aRH();
                return false;
            }

            // Both sides are rounded the same way, so 12.344 and 12.341 match at two decimals.
            var actualDistance = Math.Round(Math.Sqrt(deltaE * deltaE + deltaN * deltaN), distancePrecision, MidpointRounding.ToEven);
            var expectedDistance = Math.Round(course.LatitudeRadians, distancePrecision, MidpointRounding.ToEven);
            if (Math.Abs(actualDistance - expectedDistance) > 1e-9)
            {
                error = StringTable.CCT() + (i + 1) + StringTable.CCu() + expectedDistance.ToString(CultureInfo.CurrentCulture) + StringTable.CCU() + actualDistance.ToString(CultureInfo.CurrentCulture) + StringTable.aRH();
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Applies only when every vertex is fixed, and then uses the fixed coordinates unchanged. It
    /// returns true in that case even if legs or area fail, with message describing the failure. It
    /// returns false when not all vertices are fixed, so the caller moves on to the next strategy.
    /// </summary>
    private static bool TryRunCalcCompatibleRecord(
        IReadOnlyList<Coordinate> courses,
        IReadOnlyList<ControlPoint> fixedPoints,
        int targetArea,
        int tolerance,
        int coordinatePrecision,
        int distancePrecision,
        out ClosureMetrics metric,
        out string? message)
    {
        metric = new ClosureMetrics(0, 0, 0, 0);
        message = null;
        if (fixedPoints.Count != courses.Count)
            return false;

        var fixedByIndex = new Point2D[courses.Count];
        foreach (var fixedPoint in fixedPoints)
        {
            // Guards the array index. Returning false lets the caller fall through to the next
            // strategy.
            if (fixedPoint.Index < 0 || fixedPoint.Index >= fixedByIndex.Length)
                return false;

            fixedByIndex[fixedPoint.Index] = new Point2D(fixedPoint.Easting, fixedPoint.Northing);
        }

        // Repeats the first vertex so the last leg closes back to the start.
        List<Point2D> vertices = [.. fixedByIndex, fixedByIndex[0]];
        var closureOk = TraverseValidator.MatchesLegs(vertices, courses, distancePrecision, coordinatePrecision);
        var area = PolylineMath.PolygonArea(fixedByIndex);
        var (ee, en) = PolylineMath.ClosingError(vertices);
        // The closing error is returned as easting then northing, while ClosureMetrics takes
        // northing first. The linear error is the hypotenuse: 0.03 and 0.04 give 0.05.
        metric = new ClosureMetrics(area, en, ee, Math.Sqrt(ee * ee + en * en));

        if (!closureOk)
        {
            message = StringTable.CCV();
        }
        else if (!IsTargetArea(area, targetArea, tolerance))
        {
            var areaText = area.ToString(CultureInfo.CurrentCulture);
            message = StringTable.CCv() + areaText + StringTable.CCW() + targetArea + StringTable.bKp();
        }

        return true;
    }

    /// <summary>
    /// Needs at least three courses and two distinct fixed vertices. Between each pair of
    /// consecutive fixed vertices, in cyclic order, it runs the recorded courses and spreads the
    /// gap to the next fixed vertex over them in proportion to course length, as in the compass
    /// rule. It writes rows only if the rounded result matches every leg and the target area.
    /// </summary>
    private static bool TryRunExhaustiveRecord(
        List<LdcReconstructionRowSnapshot> rows,
        IReadOnlyList<int> rowIndices,
        IReadOnlyList<Coordinate> courses,
        IReadOnlyList<ControlPoint> fixedPoints,
        int targetArea,
        int tolerance,
        int coordinatePrecision,
        int distancePrecision,
        out ClosureMetrics metric)
    {
        metric = new ClosureMetrics(0, 0, 0, 0);
        if (courses.Count < 3 || fixedPoints.Count < 2)
            return false;

        // Records residuals on the courses before the spans are solved. The rows themselves are
        // not changed by this call.
        TryUpdateRowsInPlace(rows, rowIndices, courses);
        var fixedByIndex = new Dictionary<int, ControlPoint>();
        foreach (var fixedPoint in fixedPoints)
        {
            if (fixedPoint.Index < 0 || fixedPoint.Index >= courses.Count)
                return false;

            // A repeated index keeps its first control point.
            fixedByIndex.TryAdd(fixedPoint.Index, fixedPoint);
        }

        if (fixedByIndex.Count < 2)
            return false;

        var sortedFixed = fixedByIndex.Values.OrderBy(static point => point.Index).ToList();

        var vertexCount = courses.Count;
        var solved = new Point2D[vertexCount];
        var hasSolved = new bool[vertexCount];
        foreach (var point in sortedFixed)
        {
            solved[point.Index] = new Point2D(point.Easting, point.Northing);
            hasSolved[point.Index] = true;
        }

        // With five vertices and fixed indices 0 and 3, the spans are courses 0, 1 and 2 from
        // vertex 0 to vertex 3, then courses 3 and 4 wrapping from vertex 3 back to vertex 0.
        for (var fixedIndex = 0; fixedIndex < sortedFixed.Count; fixedIndex++)
        {
            var startPoint = sortedFixed[fixedIndex];
            var endPoint = sortedFixed[(fixedIndex + 1) % sortedFixed.Count];
            var segment = new List<int>();
            var current = startPoint.Index;
            while (current != endPoint.Index)
            {
                segment.Add(current);
                current = (current + 1) % vertexCount;
                // Bounds the walk in case the end index is never reached.
                if (segment.Count > vertexCount)
                    return false;
            }

            if (segment.Count == 0)
                continue;

            var segmentCourses = new List<(int CourseIndex, double DeltaE, double DeltaN, double Distance)>(segment.Count);
            var sumDeltaE = 0.0;
            var sumDeltaN = 0.0;
            var sumDistance = 0.0;
            foreach (var courseIndex in segment)
            {
                var course = courses[courseIndex];
                var angle = CoordinateConverter.ToRadians(course.LatitudeHemisphere, course.LatitudeDegrees, course.LatitudeMinutes, course.LongitudeHemisphere);
                var distance = course.LatitudeRadians;
                var deltaE = distance * Math.Sin(angle);
                var deltaN = distance * Math.Cos(angle);
                var unsignedDistance = Math.Abs(distance);
                sumDeltaE += deltaE;
                sumDeltaN += deltaN;
                sumDistance += unsignedDistance;
                segmentCourses.Add((courseIndex, deltaE, deltaN, unsignedDistance));
            }

            // startE and startN hold where the raw courses end. The error is the fixed end minus
            // that point. For example, a 0.06 easting gap over 30 units of course gives a 10-unit
            // course a 0.02 share.
            var startE = startPoint.Easting + sumDeltaE;
            var startN = startPoint.Northing + sumDeltaN;
            var endErrorE = endPoint.Easting - startE;
            var endErrorN = endPoint.Northing - startN;
            // With zero total length there is nothing to spread the gap over, so the span is
            // accepted only if the fixed ends already coincide.
            if (sumDistance <= 0)
            {
                if (Math.Abs(endErrorE) > 1e-9 || Math.Abs(endErrorN) > 1e-9)
                    return false;
            }

            var runningE = startPoint.Easting;
            var runningN = startPoint.Northing;
            foreach (var item in segmentCourses)
            {
                var ratio = sumDistance > 0 ? item.Distance / sumDistance : 0;
                runningE += item.DeltaE + endErrorE * ratio;
                runningN += item.DeltaN + endErrorN * ratio;
                var nextIndex = (item.CourseIndex + 1) % vertexCount;
                // The span's final vertex is snapped to the fixed end, so accumulated floating
                // error cannot move a fixed vertex.
                if (nextIndex == endPoint.Index)
                {
                    runningE = endPoint.Easting;
                    runningN = endPoint.Northing;
                }

                // Each course solves the vertex at its far end. The span's first vertex is the
                // fixed start, set earlier.
                solved[nextIndex] = new Point2D(runningE, runningN);
                hasSolved[nextIndex] = true;
            }
        }

        // Every vertex must have been reached by some span.
        if (hasSolved.Any(static value => !value))
            return false;

        var verticesWithDup = new List<Point2D>(vertexCount + 1);
        for (var i = 0; i < vertexCount; i++)
        {
            var point = solved[i];
            verticesWithDup.Add(new Point2D(Round(point.East, coordinatePrecision), Round(point.North, coordinatePrecision)));
        }

        verticesWithDup.Add(verticesWithDup[0]);
        var closureOk = TraverseValidator.MatchesLegs(verticesWithDup, courses, distancePrecision, coordinatePrecision);
        // The repeated last point is excluded from the area.
        var area = PolylineMath.PolygonArea(verticesWithDup.Take(vertexCount).ToArray());
        var (ee, en) = PolylineMath.ClosingError(verticesWithDup);
        if (!closureOk || !IsTargetArea(area, targetArea, tolerance))
            return false;

        WriteSolvedCoordinatesToRows(rows, rowIndices, verticesWithDup, coordinatePrecision, replaceEditable: true);
        metric = new ClosureMetrics(area, en, ee, Math.Sqrt(ee * ee + en * en));
        return true;
    }

    /// <summary>
    /// Leaves the rows unchanged. For each course, it compares the leg between consecutive row
    /// coordinates with the recorded course. It stores the angle residual in Altitude and the
    /// distance residual in LongitudeRadians. It returns silently when counts differ or any row
    /// lacks coordinates.
    /// </summary>
    private static void TryUpdateRowsInPlace(
        IReadOnlyList<LdcReconstructionRowSnapshot> rows,
        IReadOnlyList<int> rowIndices,
        IReadOnlyList<Coordinate> courses)
    {
        if (rowIndices.Count != courses.Count)
            return;

        var points = new List<Point2D>();
        foreach (var rowIndex in rowIndices)
        {
            var row = rows[rowIndex];
            if (!TryParseDouble(row.Northing, out var north) || !TryParseDouble(row.Easting, out var east))
                return;

            points.Add(new Point2D(east, north));
        }

        // Closes the ring so the last course runs from the last vertex back to the first.
        points.Add(points[0]);
        for (var i = 0; i < courses.Count; i++)
        {
            var deltaE = points[i + 1].East - points[i].East;
            var deltaN = points[i + 1].North - points[i].North;
            var distance = Math.Sqrt(deltaE * deltaE + deltaN * deltaN);
            // Atan2(east, north) gives an azimuth from north toward east. Negative results are
            // moved into the range 0 to 2π.
            var angle = Math.Atan2(deltaE, deltaN);
            if (angle < 0)
                angle += Math.PI * 2;

            var course = courses[i];
            var expected = CoordinateConverter.ToRadians(course.LatitudeHemisphere, course.LatitudeDegrees, course.LatitudeMinutes, course.LongitudeHemisphere);
            var angleError = angle - expected;
            // Wraps the difference into −π to π, so azimuths straddling north compare correctly.
            // For example, 0.01 against 6.27 gives −6.26, which wraps to about 0.0232.
            while (angleError > Math.PI)
                angleError -= Math.PI * 2;
            while (angleError < -Math.PI)
                angleError += Math.PI * 2;

            var distanceError = distance - course.LatitudeRadians;
            // Residuals are kept only when the angle residual is under 1.5 times BearingLimit and
            // the distance residual is under 1 unit.
            if (Math.Abs(angleError) < TraverseSolver.BearingLimit * 1.5 && Math.Abs(distanceError) < 1)
            {
                course.Altitude = angleError;
                course.LongitudeRadians = distanceError;
            }
            else
            {
                // The first course outside the limits resets the adjustments of all courses,
                // including residuals stored earlier in this pass, and stops.
                TraverseSolver.ResetAdjustments(courses);
                return;
            }
        }
    }

    /// <summary>
    /// Writes vertex i to row rowIndices[i], rounded and formatted in the current culture. Stopping
    /// at rowIndices.Count means the repeated closing vertex is never written.
    /// </summary>
    private static void WriteSolvedCoordinatesToRows(
        List<LdcReconstructionRowSnapshot> rows,
        IReadOnlyList<int> rowIndices,
        IReadOnlyList<Point2D> verticesWithDup,
        int precision,
        bool replaceEditable)
    {
        for (var i = 0; i < rowIndices.Count && i < verticesWithDup.Count; i++)
        {
            var rowIndex = rowIndices[i];
            var row = rows[rowIndex];
            // Fixed rows that already hold parseable coordinates keep their text. A fixed row with
            // blank or bad coordinates is filled in.
            if (replaceEditable && row.Fixed && (TryParseDouble(row.Northing, out _) && TryParseDouble(row.Easting, out _)))
                continue;

            var vertex = verticesWithDup[i];
            var updated = row with
            {
                Northing = Round(vertex.North, precision).ToString(CultureInfo.CurrentCulture),
                Easting = Round(vertex.East, precision).ToString(CultureInfo.CurrentCulture)
            };
            rows[rowIndex] = updated;
        }
    }

    /// <summary>
    /// Area comes from the ring without its repeated last point, and closing error from the full
    /// list. Fewer than two points give an all-zero metric.
    /// </summary>
    private static ClosureMetrics BuildMetric(IReadOnlyList<Point2D> verticesWithDup)
    {
        if (verticesWithDup.Count < 2)
            return new ClosureMetrics(0, 0, 0, 0);

        var area = PolylineMath.PolygonArea(verticesWithDup.Take(verticesWithDup.Count - 1).ToArray());
        var (ee, en) = PolylineMath.ClosingError(verticesWithDup);
        return new ClosureMetrics(area, en, ee, Math.Sqrt(ee * ee + en * en));
    }

    /// <summary>
    /// Greedy local search on the solver's rounded vertices. Vertex 0 and the fixed indices stay
    /// frozen at the solver's rounded positions, because fixedPoints supplies only which indices to
    /// freeze. Each round tries moving every run of consecutive unfrozen vertices by every grid
    /// offset, applies the single best move, and stops when no move improves the score.
    /// </summary>
    private static IReadOnlyList<Point2D> ApplyFixedPoints(
        IReadOnlyList<Point2D> verticesWithDup,
        IReadOnlyList<Coordinate> courses,
        IReadOnlyList<ControlPoint> fixedPoints,
        int targetArea,
        int coordinatePrecision,
        int distancePrecision)
    {
        var vertexCount = courses.Count;
        // Returns the input unchanged when it is too short or has fewer than three vertices.
        if (verticesWithDup.Count < vertexCount + 1 || vertexCount < 3)
            return verticesWithDup;

        var fixedByIndex = new Point2D[vertexCount];
        for (var i = 0; i < vertexCount; i++)
            fixedByIndex[i] = new Point2D(Round(verticesWithDup[i].East, coordinatePrecision), Round(verticesWithDup[i].North, coordinatePrecision));

        // Vertex 0 is always frozen, even when no control point names it.
        var fixedLookup = new HashSet<int> { 0 };
        foreach (var point in fixedPoints)
        {
            if (point.Index >= 0 && point.Index < vertexCount)
                fixedLookup.Add(point.Index);
        }

        var checkIndices = Enumerable.Range(0, vertexCount).Where(i => !fixedLookup.Contains(i)).ToArray();
        if (checkIndices.Length == 0)
            return verticesWithDup;

        // The grid step is one unit of the last kept decimal. For example, precision 2 gives 0.01.
        var step = Math.Pow(10, -coordinatePrecision);
        var offsets = BuildSearchOffsets(SearchRadius);

        for (var round = 0; round < MaxSearchRounds; round++)
        {
            // The current state is scored with zero movement. A candidate therefore wins only by
            // fewer mismatches or a smaller area error, never by a tie.
            var score = Score(fixedByIndex, courses, targetArea, coordinatePrecision, distancePrecision, 0);
            var bestStart = -1;
            var bestEndExclusive = -1;
            var bestNorthOffset = 0;
            var bestEastOffset = 0;

            for (var start = 0; start < checkIndices.Length; start++)
            {
                // The inner bound is inclusive, and the run grows only while indices stay
                // consecutive. With checkIndices [1, 2, 4], starting at position 0 gives runs {1}
                // and {1, 2}. Index 4 starts its own run.
                for (var endExclusive = start; endExclusive < checkIndices.Length && checkIndices[endExclusive] - checkIndices[start] == endExclusive - start; endExclusive++)
                {
                    foreach (var offset in offsets)
                    {
                        var candidate = (Point2D[])fixedByIndex.Clone();
                        for (var i = start; i <= endExclusive; i++)
                        {
                            var index = checkIndices[i];
                            candidate[index] = new Point2D(
                                Round(fixedByIndex[index].East + offset.Ee * step, coordinatePrecision),
                                Round(fixedByIndex[index].North + offset.Ni * step, coordinatePrecision));
                        }

                        // The movement cost is the run length times the offset's grid distance.
                        // For example, two vertices moved by (1, −2) cost 6.
                        var movedVertexCount = (endExclusive - start + 1) * (Math.Abs(offset.Ni) + Math.Abs(offset.Ee));
                        var candidateScore = Score(candidate, courses, targetArea, coordinatePrecision, distancePrecision, movedVertexCount);
                        // Only a strictly better score replaces the best. Among equal scores, the
                        // first found wins, which favours the nearest offsets because offsets are
                        // ordered by ring.
                        if (Compare(candidateScore, score) < 0)
                        {
                            score = candidateScore;
                            bestStart = start;
                            bestEndExclusive = endExclusive;
                            bestNorthOffset = offset.Ni;
                            bestEastOffset = offset.Ee;
                        }
                    }
                }
            }

            // No improving move was found this round, so the search ends.
            if (bestStart < 0)
                break;

            for (var i = bestStart; i <= bestEndExclusive; i++)
            {
                var index = checkIndices[i];
                fixedByIndex[index] = new Point2D(
                    Round(fixedByIndex[index].East + bestEastOffset * step, coordinatePrecision),
                    Round(fixedByIndex[index].North + bestNorthOffset * step, coordinatePrecision));
            }
        }

        var result = new List<Point2D>(vertexCount + 1);
        result.AddRange(fixedByIndex);
        result.Add(fixedByIndex[0]);
        return result;
    }

    /// <summary>
    /// Lists every grid offset whose larger absolute component equals d, for d from 1 to maxRadius,
    /// so (0, 0) is excluded. Results are ordered by ring, then north offset, then east offset.
    /// Ring 1 begins (−1, −1), (−1, 0), (−1, 1), (0, −1).
    /// </summary>
    private static List<(int Ni, int Ee)> BuildSearchOffsets(int maxRadius)
    {
        var offsets = new List<(int Ni, int Ee, int Distance)>();
        for (var distance = 1; distance <= maxRadius; distance++)
        {
            for (var ni = -distance; ni <= distance; ni++)
            {
                for (var ee = -distance; ee <= distance; ee++)
                {
                    if (Math.Max(Math.Abs(ni), Math.Abs(ee)) == distance)
                        offsets.Add((ni, ee, distance));
                }
            }
        }

        return offsets
            .OrderBy(static offset => offset.Distance)
            .ThenBy(static offset => offset.Ni)
            .ThenBy(static offset => offset.Ee)
            .Select(static offset => (offset.Ni, offset.Ee))
            .ToList();
    }

    /// <summary>
    /// ApplyFixedPoints calls this with one point per vertex and no repeated first point. The
    /// mismatch count wraps to close the ring, and the area is taken over all points.
    /// </summary>
    private static (int Count, double AreaError, int Distance) Score(
        IReadOnlyList<Point2D> verticesWithDup,
        IReadOnlyList<Coordinate> courses,
        int targetArea,
        int coordinatePrecision,
        int distancePrecision,
        int movedVertexCount)
    {
        var count = CountCourseMismatches(verticesWithDup, courses, coordinatePrecision, distancePrecision);
        var areaError = Math.Abs(PolylineMath.PolygonArea(verticesWithDup.ToArray()) - targetArea);
        return (count, areaError, movedVertexCount);
    }

    /// <summary>
    /// Orders scores by mismatch count, then by area error (differences up to 1e-9 count as equal),
    /// then by movement. For example, (0 mismatches, 5.0, 9) beats (1 mismatch, 0.2, 0).
    /// </summary>
    private static int Compare((int Count, double AreaError, int Distance) left, (int Count, double AreaError, int Distance) right)
    {
        if (left.Count != right.Count)
            return left.Count - right.Count;

        if (Math.Abs(left.AreaError - right.AreaError) > 1e-9)
            return left.AreaError < right.AreaError ? -1 : 1;

        return left.Distance - right.Distance;
    }

    /// <summary>
    /// Counts courses whose leg, after rounding both endpoints to the coordinate precision, fails
    /// the same bearing and distance test as ValidateCourseClosure. The index wraps, so a repeated
    /// closing point is not needed.
    /// </summary>
    private static int CountCourseMismatches(IReadOnlyList<Point2D> verticesWithDup, IReadOnlyList<Coordinate> courses, int coordinatePrecision, int distancePrecision)
    {
        var count = courses.Count;
        var failures = 0;
        for (var i = 0; i < count; i++)
        {
            var start = verticesWithDup[i];
            var end = verticesWithDup[(i + 1) % count];
            var roundedStartE = Round(start.East, coordinatePrecision);
            var roundedStartN = Round(start.North, coordinatePrecision);
            var roundedEndE = Round(end.East, coordinatePrecision);
            var roundedEndN = Round(end.North, coordinatePrecision);

            var deltaE = roundedEndE - roundedStartE;
            var deltaN = roundedEndN - roundedStartN;
            var actual = CoordinateConverter.ToDegreesMinutes(deltaE, deltaN);
            var course = courses[i];
            var bearingMatches = actual.Item1 == char.ToUpperInvariant(course.LatitudeHemisphere)
                && actual.Item4 == char.ToUpperInvariant(course.LongitudeHemisphere)
                && actual.Item2 == course.LatitudeDegrees
                && actual.Item3 == course.LatitudeMinutes;
            var actualDistance = Math.Round(Math.Sqrt(deltaE * deltaE + deltaN * deltaN), distancePrecision, MidpointRounding.ToEven);
            var expectedDistance = Math.Round(course.LatitudeRadians, distancePrecision, MidpointRounding.ToEven);
            var distanceMatches = Math.Abs(actualDistance - expectedDistance) <= 1e-9;
            if (!bearingMatches || !distanceMatches)
                failures++;
        }

        return failures;
    }

    /// <summary>
    /// Finds the bou() row whose To names the given station and builds its course. It returns false
    /// when there is no such row or its fields are invalid.
    /// </summary>
    private static bool TryFindCourse(IReadOnlyList<LdcReconstructionRowSnapshot> rows, string from, int precision, out Coordinate? course)
    {
        var row = rows.FirstOrDefault(r => r.From.Trim().Equals(StringTable.bou(), StringComparison.OrdinalIgnoreCase) && r.To.Trim().Equals(from, StringComparison.OrdinalIgnoreCase));
        course = null;
        return row is not null && TryCreateCourse(row, precision, out course, out _);
    }

    /// <summary>
    /// Splits a line at its first two commas into a names part, a bearing and the rest. Any further
    /// commas stay in the distance text. The distance text is kept even when it is not numeric, in
    /// which case DistanceValue is null.
    /// </summary>
    private static ParsedCourse ParseCourseLine(string rawLine)
    {
        var firstComma = rawLine.IndexOf(',');
        var secondComma = firstComma < 0 ? -1 : rawLine.IndexOf(',', firstComma + 1);
        // Rejects lines where the names part is empty, the bearing between the commas is empty, or
        // nothing follows the second comma.
        if (firstComma <= 0 || secondComma <= firstComma + 1 || secondComma >= rawLine.Length - 1)
            throw new FormatException(StringTable.CCw() + rawLine);

        var names = rawLine[..firstComma].Trim();
        // Splits at the first dash, so "A-B-C" gives From "A" and To "B-C". A leading or trailing
        // dash is rejected.
        var dash = names.IndexOf('-');
        if (dash <= 0 || dash >= names.Length - 1)
            throw new FormatException(StringTable.CCX() + names);

        var bearing = rawLine[(firstComma + 1)..secondComma].Trim();
        if (!TryParseBearing(bearing, out var ns, out var degreesText, out var minutesText, out var ew))
            throw new FormatException(StringTable.CCx() + bearing);

        var rest = rawLine[(secondComma + 1)..].Trim();
        double? distanceValue = TryParseDouble(rest, out var parsedDistance) ? parsedDistance : null;
        return new ParsedCourse(names[..dash].Trim(), names[(dash + 1)..].Trim(), ns, degreesText, minutesText, ew, rest, distanceValue);
    }

    /// <summary>
    /// A null bearing is matched as empty text. Both letters are uppercased. Degrees are padded to
    /// two digits, and minutes too unless they contain a decimal point: "5" becomes "05", minutes
    /// "7" become "07", and "7.5" stays as is.
    /// </summary>
    private static bool TryParseBearing(string bearing, out string ns, out string degrees, out string minutes, out string ew)
    {
        ns = degrees = minutes = ew = null!;
        var match = BearingTokenRegex.Match(bearing ?? string.Empty);
        if (!match.Success)
            return false;

        ns = match.Groups[1].Value.ToUpperInvariant();
        degrees = match.Groups[2].Value;
        minutes = match.Groups[3].Value;
        ew = match.Groups[4].Value.ToUpperInvariant();
        if (degrees.Length < 2)
            degrees = degrees.PadLeft(2, '0');
        if (!minutes.Contains('.') && minutes.Length < 2)
            minutes = minutes.PadLeft(2, '0');

        return true;
    }

    /// <summary>
    /// Requires all seven fields, then rebuilds one course line from them and reparses it. Any
    /// parse exception's message is returned as the error instead of being thrown.
    /// </summary>
    private static bool TryParseCourseLine(LdcReconstructionRowSnapshot row, out ParsedCourse? course, out string? error)
    {
        course = null;
        error = null;
        if (string.IsNullOrWhiteSpace(row.From)
            || string.IsNullOrWhiteSpace(row.To)
            || string.IsNullOrWhiteSpace(row.Ns)
            || string.IsNullOrWhiteSpace(row.Degrees)
            || string.IsNullOrWhiteSpace(row.Minutes)
            || string.IsNullOrWhiteSpace(row.Ew)
            || string.IsNullOrWhiteSpace(row.Distance))
        {
            error = StringTable.CCY();
            return false;
        }

        try
        {
            course = ParseCourseLine(row.From + StringTable.BBk() + row.To + StringTable.BBj() + row.Ns + row.Degrees + StringTable.X() + row.Minutes + StringTable.Y() + row.Ew + StringTable.BBj() + row.Distance);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// True when any course field has text. A row holding only coordinates counts as empty here.
    /// </summary>
    private static bool HasUsefulCourseData(LdcReconstructionRowSnapshot row)
        => !string.IsNullOrWhiteSpace(row.From)
           || !string.IsNullOrWhiteSpace(row.To)
           || !string.IsNullOrWhiteSpace(row.Ns)
           || !string.IsNullOrWhiteSpace(row.Degrees)
           || !string.IsNullOrWhiteSpace(row.Minutes)
           || !string.IsNullOrWhiteSpace(row.Ew)
           || !string.IsNullOrWhiteSpace(row.Distance);

    /// <summary>
    /// The row starts with empty northing and easting. The numeric DistanceValue is not carried
    /// over; only the distance text is.
    /// </summary>
    private static LdcReconstructionRowSnapshot ParseRow(ParsedCourse parsed, bool fixedRow)
        => new(
            parsed.From,
            parsed.To,
            string.Empty,
            string.Empty,
            parsed.NS,
            parsed.Deg,
            parsed.Min,
            parsed.EW,
            parsed.DistanceText,
            fixedRow);

    /// <summary>
    /// Builds the line from the same pieces, in the same order, as TryParseCourseLine.
    /// </summary>
    private static string FormatCourse(ParsedCourse parsed)
        => parsed.From + StringTable.BBk() + parsed.To + StringTable.BBj() + parsed.NS + parsed.Deg + StringTable.X() + parsed.Min + StringTable.Y() + parsed.EW + StringTable.BBj() + parsed.DistanceText;

    /// <summary>
    /// Parse results are ignored. Callers first filter out rows whose northing and easting do not
    /// parse, so the zero fallbacks are not reached through them.
    /// </summary>
    private static ScPoint ToScPoint(LdcReconstructionRowSnapshot row)
    {
        TryParseDouble(row.Northing, out var north);
        TryParseDouble(row.Easting, out var east);
        return new ScPoint(east, north, 0);
    }

    /// <summary>
    /// Tries the current culture first, then the invariant culture, so "12.5" still reads under a
    /// comma-decimal culture. Thousands separators are allowed only when neither plain reading
    /// succeeds, so "1,234" reads as 1234 under en-US.
    /// </summary>
    private static bool TryParseDouble(string value, out double result)
        => double.TryParse(value, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.CurrentCulture, out result)
        || double.TryParse(value, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out result)
        || double.TryParse(value, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, CultureInfo.CurrentCulture, out result)
        || double.TryParse(value, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out result);

    /// <summary>
    /// Math.Round accepts only 0 to 15 digits, hence the clamp. Banker's rounding sends 0.125 to
    /// 0.12 and 0.375 to 0.38 at two decimals.
    /// </summary>
    private static double Round(double value, int precision)
        => Math.Round(value, Math.Clamp(precision, 0, 15), MidpointRounding.ToEven);

    /// <summary>
    /// Zero decimals means within 0.5 of the target.
    /// </summary>
    private static bool IsTargetArea(double area, int targetArea)
        => IsTargetArea(area, targetArea, 0);

    /// <summary>
    /// The tolerance is a number of decimals, clamped to 0–6. Tolerance 2 allows a difference of
    /// 0.005.
    /// </summary>
    private static bool IsTargetArea(double area, int targetArea, int tolerance)
    {
        var precision = Math.Clamp(tolerance, 0, 6);
        return Math.Abs(area - targetArea) <= 0.5 * Math.Pow(10, -precision);
    }

    /// <summary>
    /// Rewrites the from-row's bearing and distance from the two rows' coordinates. Bearing parts
    /// are formatted invariantly, and the distance is rounded to three decimals in the current
    /// culture regardless of the precision settings. It returns false without changes when an index
    /// is out of range or a coordinate does not parse.
    /// </summary>
    private static bool TryUpdateCourseFromCoordinates(List<LdcReconstructionRowSnapshot> rows, int fromRowIndex, int toRowIndex)
    {
        if (fromRowIndex < 0 || fromRowIndex >= rows.Count || toRowIndex < 0 || toRowIndex >= rows.Count)
            return false;

        var start = rows[fromRowIndex];
        var end = rows[toRowIndex];
        if (!TryParseDouble(start.Northing, out var startNorth) || !TryParseDouble(start.Easting, out var startEast)
            || !TryParseDouble(end.Northing, out var endNorth) || !TryParseDouble(end.Easting, out var endEast))
        {
            return false;
        }

        var deltaEast = endEast - startEast;
        var deltaNorth = endNorth - startNorth;
        var distance = Math.Sqrt(deltaEast * deltaEast + deltaNorth * deltaNorth);
        var bearing = CoordinateConverter.ToDegreesMinutes(deltaEast, deltaNorth);
        var updated = start with
        {
            Ns = bearing.Item1.ToString(CultureInfo.InvariantCulture),
            Degrees = bearing.Item2.ToString(CultureInfo.InvariantCulture),
            Minutes = bearing.Item3.ToString(CultureInfo.InvariantCulture),
            Ew = bearing.Item4.ToString(CultureInfo.InvariantCulture),
            Distance = Round(distance, 3).ToString(CultureInfo.CurrentCulture)
        };
        rows[fromRowIndex] = updated;
        return true;
    }

    /// <summary>
    /// Four items in fixed order: the kind, StringTable.awA(), the vertex count as a long integer,
    /// and the tie-point description or an empty string.
    /// </summary>
    private static CadXData CreateXData(string kind, LdcReconstructionRequest request, int vertexCount)
        => new()
        {
            ApplicationName = StringTable.bLc(),
            Items =
            [
                CadXDataItem.FromString(kind),
                CadXDataItem.FromString(StringTable.awA()),
                CadXDataItem.FromLongInteger(vertexCount),
                CadXDataItem.FromString(request.TiePointDescription ?? string.Empty)
            ]
        };

    /// <summary>
    /// Holds the text pieces of one parsed course line. DistanceValue is null when the distance
    /// text is not numeric.
    /// </summary>
    private sealed record ParsedCourse(
        string From,
        string To,
        string NS,
        string Deg,
        string Min,
        string EW,
        string DistanceText,
        double? DistanceValue);

    /// <summary>
    /// The constructor takes northing before easting, while PolylineMath.ClosingError returns
    /// easting first. Callers swap the order when building a metric.
    /// </summary>
    private readonly record struct ClosureMetrics(
        double Area,
        double ClosureNorthing,
        double ClosureEasting,
        double LinearError);
}
