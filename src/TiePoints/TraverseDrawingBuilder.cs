/*
 * Turns traverse editor dialog data into CAD entities. The starting point and the northing and
 * easting of each row become polyline vertices on the traverse layer, each station gets a circle
 * and a text label on the loop station layer, and all of them are added to the drawing in one
 * call. The pick-on-screen path draws a preview from the given vertices and closes it with a point
 * at a random direction on a circle of the nominal radius around the first vertex. It then returns
 * a copy of the snapshot whose rows, total length and closure error are recomputed from those
 * vertices. Marker size and the tolerance for matching coordinates come from string values in the
 * sidecar property section, and line type scale comes from PlotScaleCalculator. Static helpers
 * read and write rows as delimited text lines and parse labelled coordinate text.
 */
using System.Globalization;
using CadImport;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey;

namespace TiePoints;

/// <summary>
/// Declares no fields; every method works only on its arguments, the drawing and the sidecar
/// property data.
/// </summary>
public sealed class TraverseDrawingBuilder
{
    /// <summary>
    /// Draws the traverse line, loop station markers, and loop labels into the provided drawing.
    /// </summary>
    public TraverseEditorDrawResult BuildTraverseDrawing(
        CadDrawing modelSpace,
        CadNodSidecarData propertyData,
        TraverseEditorDialogSnapshot draft)
    {
        ArgumentNullException.ThrowIfNull(modelSpace);
        ArgumentNullException.ThrowIfNull(propertyData);
        ArgumentNullException.ThrowIfNull(draft);

        // TryCreatePoints puts the starting point first, then adds one point per row whose
        // northing and easting both parse; with fewer than two points its message is returned and
        // nothing is drawn. Failure results carry zero counts and fixed fallback scale values.
        if (!TryCreatePoints(draft, out List<ScPoint> vertices, out int firstTraverseNumber, out string? validationMessage))
        {
            return new TraverseEditorDrawResult(false, validationMessage ?? "Traverse editor data is incomplete.", 0, 0, 1000d, 13.333333333333334);
        }

        // The backsight northing and easting must both parse, with their labels stripped, before
        // anything is drawn.
        if (!TryParseLabeledNumber(draft.BackSightNorthing, "North", out double backsightNorthing) ||
            !TryParseLabeledNumber(draft.BackSightEasting, "East", out double backsightEasting))
        {
            return new TraverseEditorDrawResult(false, "Backsight data is incomplete.", 0, 0, 1000d, 13.333333333333334);
        }

        // Both layers are ensured before entities refer to them, and an existing layer with a
        // different color or line type is updated to match.
        EnsureLayer(modelSpace, TraverseEditorDialogMetadataKeys.TraverseLineLayerName, TraverseEditorDialogMetadataKeys.LayerColorName, TraverseEditorDialogMetadataKeys.TraverseLineTypeName);
        EnsureLayer(modelSpace, TraverseEditorDialogMetadataKeys.LoopStationLayerName, TraverseEditorDialogMetadataKeys.LayerColorName, TraverseEditorDialogMetadataKeys.LoopStationLineTypeName);
        // The line type scale read here is applied to the traverse line and is also reported in
        // the success result along with the plotting scale.
        SeltaNoLineTypeScaleSettings lineTypeScale = PlotScaleCalculator.ReadLineTypeScaleSettings(propertyData, null);

        ScPolyline traverseLine = new(
            vertices,
            TraverseEditorDialogMetadataKeys.TraverseLineLayerName,
            TraverseEditorDialogMetadataKeys.EntityColorName,
            TraverseEditorDialogMetadataKeys.TraverseLineTypeName);
        traverseLine.SetLineTypeScale((float)lineTypeScale.LineTypeScale);
        // The first XData slot here holds the fixed value 1, whereas DrawTraversePolyline stores
        // the parsed loop number in that slot.
        traverseLine.SetXData(new CadXData
        {
            ApplicationName = TraverseEditorDialogMetadataKeys.AppName,
            Items =
            [
                CadXDataItem.FromLongInteger(1),
                CadXDataItem.FromLongInteger(firstTraverseNumber)
            ]
        });

        // The value returned by GetLoopStationRadius is used as the marker diameter and text
        // height; with default properties it is 1000 × 2 / 1000 = 2, so the circle radius is 1.
        // The 0.001 floor keeps the radius positive.
        float markerDiameter = GetLoopStationRadius(propertyData);
        float markerRadius = MathF.Max(markerDiameter / 2f, 0.001f);

        List<ScEntity> drawnEntities =
        [
            traverseLine
        ];

        // The last vertex gets no marker or label: with a start point and three rows (four
        // vertices), markers go on the first three and the message reports three stations.
        for (int index = 0; index < vertices.Count - 1; index++)
        {
            // Stations are numbered consecutively from the starting traverse number, so starting
            // at 101 the markers carry 101, 102, 103.
            int traverseNumber = firstTraverseNumber + index;
            ScCircle marker = new(
                vertices[index],
                markerRadius,
                TraverseEditorDialogMetadataKeys.LoopStationLayerName,
                TraverseEditorDialogMetadataKeys.EntityColorName,
                TraverseEditorDialogMetadataKeys.LoopStationLineTypeName);
            marker.SetXData(new CadXData
            {
                ApplicationName = TraverseEditorDialogMetadataKeys.AppName,
                Items = [CadXDataItem.FromLongInteger(traverseNumber)]
            });

            drawnEntities.Add(marker);

            // Only the first station asks for a loop number suffix, which is added only when a
            // vertex of a polyline on the traverse layer lies within the coordinate tolerance.
            string markerText = BuildMarkerText(modelSpace, vertices[index], traverseNumber, index == 0, propertyData);
            // The label is offset up and to the right by one diameter on each axis and uses the
            // diameter as text height; with size 2, a station at (100, 200) gets its label at
            // (102, 202).
            drawnEntities.Add(new ScDText(
                vertices[index].Translate(markerDiameter, markerDiameter),
                markerText,
                markerDiameter,
                TraverseEditorDialogMetadataKeys.LoopStationLayerName,
                TraverseEditorDialogMetadataKeys.EntityColorName,
                TraverseEditorDialogMetadataKeys.LoopStationLineTypeName));
        }

        // All entities are added in one call under a single undo description.
        modelSpace.AddEntitiesWithUndo(drawnEntities, "Draw traverse loop editor traverse");
        // Success reports 1 line, the station count (clamped at zero), and the plotting and line
        // type scales that were read.
        return new TraverseEditorDrawResult(
            true,
            $"Drew {vertices.Count - 1} traverse stations.",
            1,
            Math.Max(0, vertices.Count - 1),
            lineTypeScale.PlottingScale,
            lineTypeScale.LineTypeScale);
    }

    /// <summary>
    /// Draws the current loop editor preview, an optional proposed point, and the
    /// resulting traverse so Pick on Screen can show the edited loop.
    /// </summary>
    public TraverseEditorPickOnScreenResult PickTraverseOnScreen(
        CadDrawing modelSpace,
        CadNodSidecarData propertyData,
        TraverseEditorDialogSnapshot draft,
        ScPoint? proposedPoint,
        IReadOnlyList<ScPoint> proposedVertices,
        double nominalRadius)
    {
        ArgumentNullException.ThrowIfNull(modelSpace);
        ArgumentNullException.ThrowIfNull(propertyData);
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(proposedVertices);

        // Both numbers must parse as invariant integers. A failure returns a result carrying the
        // unchanged draft instead of throwing, whereas DrawTraversePolyline throws for the same
        // cases.
        if (!int.TryParse(draft.LoopNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out int loopNumber) ||
            !int.TryParse(draft.StartingTraverseNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out int firstTraverseNumber))
        {
            return TraverseEditorPickOnScreenResult.Create("Traverse editor loop or starting traverse is invalid.", draft);
        }

        // This check mirrors the one in DrawTraversePolyline, so the call below does not throw for
        // too few points.
        if (proposedVertices.Count < 2)
        {
            return TraverseEditorPickOnScreenResult.Create("Pick on Screen needs at least two points in the traverse preview.", draft);
        }

        List<ScEntity> drawnEntities = [];

        // A proposed point is also highlighted as its own circle.
        if (proposedPoint.HasValue)
        {
            // The proposed point circle is added first, so it precedes the traverse in the list
            // passed to the drawing.
            drawnEntities.Add(DrawStationCircle(modelSpace, propertyData, proposedPoint.Value));
        }

        // DrawTraversePolyline appends a randomly placed closing point near the first vertex and
        // hands it back; that point later feeds the closure error in ApplyPickResult.
        ScPolyline previewTraverse = DrawTraversePolyline(
            modelSpace,
            propertyData,
            draft,
            proposedVertices,
            nominalRadius,
            out ScPoint plottedProposedPoint);
        drawnEntities.Add(previewTraverse);

        // Unlike BuildTraverseDrawing, every preview vertex gets a marker and label, including the
        // last; only the first asks for the loop number suffix.
        for (int index = 0; index < proposedVertices.Count; index++)
        {
            int traverseNumber = firstTraverseNumber + index;
            drawnEntities.AddRange(DrawStationGraphics(
                modelSpace,
                propertyData,
                proposedVertices[index],
                traverseNumber,
                index == 0));
        }

        modelSpace.AddEntitiesWithUndo(drawnEntities, "Preview traverse editor dialog processing");
        // The same vertices and closing point used for drawing are passed on, so the returned rows
        // and errors match what was drawn.
        return ApplyPickResult(draft, proposedPoint, proposedVertices, plottedProposedPoint, nominalRadius);
    }

    /// <summary>
    /// Builds a station circle for a proposed point.
    /// </summary>
    public ScCircle DrawStationCircle(CadDrawing modelSpace, CadNodSidecarData propertyData, ScPoint center)
    {
        ArgumentNullException.ThrowIfNull(modelSpace);
        ArgumentNullException.ThrowIfNull(propertyData);

        // The proposed point goes on its own layer, ensured here with the loop station line type.
        EnsureLayer(modelSpace, TraverseEditorDialogMetadataKeys.ProposedPointLayerName, TraverseEditorDialogMetadataKeys.LayerColorName, TraverseEditorDialogMetadataKeys.LoopStationLineTypeName);
        // The radius passed is half of GetLoopStationRadius, floored at 0.001, which is the same
        // value DrawStationGraphics uses as marker radius; with defaults, both circles have radius
        // 1.
        return new ScCircle(
            center,
            GetLoopStationDiameter(propertyData),
            TraverseEditorDialogMetadataKeys.ProposedPointLayerName,
            TraverseEditorDialogMetadataKeys.EntityColorName,
            TraverseEditorDialogMetadataKeys.LoopStationLineTypeName);
    }

    /// <summary>
    /// Builds the loop station marker circle and loop number text for one traverse editor dialog point.
    /// </summary>
    public IReadOnlyList<ScEntity> DrawStationGraphics(
        CadDrawing modelSpace,
        CadNodSidecarData propertyData,
        ScPoint center,
        int traverseNumber,
        bool includeLoopNumber)
    {
        ArgumentNullException.ThrowIfNull(modelSpace);
        ArgumentNullException.ThrowIfNull(propertyData);

        EnsureLayer(modelSpace, TraverseEditorDialogMetadataKeys.LoopStationLayerName, TraverseEditorDialogMetadataKeys.LayerColorName, TraverseEditorDialogMetadataKeys.LoopStationLineTypeName);

        // Sizing matches BuildTraverseDrawing: half this value is the circle radius, and the full
        // value is the label offset and text height.
        float diameter = GetLoopStationRadius(propertyData);
        ScCircle marker = new(
            center,
            MathF.Max(diameter / 2f, 0.001f),
            TraverseEditorDialogMetadataKeys.LoopStationLayerName,
            TraverseEditorDialogMetadataKeys.EntityColorName,
            TraverseEditorDialogMetadataKeys.LoopStationLineTypeName);
        // The marker's XData holds only its traverse number, like the markers in
        // BuildTraverseDrawing.
        marker.SetXData(new CadXData
        {
            ApplicationName = TraverseEditorDialogMetadataKeys.AppName,
            Items = [CadXDataItem.FromLongInteger(traverseNumber)]
        });

        string markerText = BuildMarkerText(modelSpace, center, traverseNumber, includeLoopNumber, propertyData);
        ScDText text = new(
            center.Translate(diameter, diameter),
            markerText,
            diameter,
            TraverseEditorDialogMetadataKeys.LoopStationLayerName,
            TraverseEditorDialogMetadataKeys.EntityColorName,
            TraverseEditorDialogMetadataKeys.LoopStationLineTypeName);

        // Nothing is added to the drawing here; callers add these two entities themselves.
        return [marker, text];
    }

    /// <summary>
    /// Builds the traverse polyline for a single leg.
    /// </summary>
    public ScPolyline DrawLegLine(
        CadDrawing modelSpace,
        CadNodSidecarData propertyData,
        ScPoint start,
        ScPoint end)
    {
        ArgumentNullException.ThrowIfNull(modelSpace);
        ArgumentNullException.ThrowIfNull(propertyData);

        EnsureLayer(modelSpace, TraverseEditorDialogMetadataKeys.TraverseLineLayerName, TraverseEditorDialogMetadataKeys.LayerColorName, TraverseEditorDialogMetadataKeys.TraverseLineTypeName);

        // The leg is a two-vertex polyline without XData, unlike the full traverse lines.
        ScPolyline traverseLine = new(
            [start, end],
            TraverseEditorDialogMetadataKeys.TraverseLineLayerName,
            TraverseEditorDialogMetadataKeys.EntityColorName,
            TraverseEditorDialogMetadataKeys.TraverseLineTypeName);

        SeltaNoLineTypeScaleSettings lineTypeScale = PlotScaleCalculator.ReadLineTypeScaleSettings(propertyData, null);
        traverseLine.SetLineTypeScale((float)lineTypeScale.LineTypeScale);

        // Like the other builders, this returns the line without adding it to the drawing.
        return traverseLine;
    }

    /// <summary>
    /// Builds the preview traverse polyline and appends a closing point offset from the start by the nominal radius.
    /// </summary>
    public ScPolyline DrawTraversePolyline(
        CadDrawing modelSpace,
        CadNodSidecarData propertyData,
        TraverseEditorDialogSnapshot draft,
        IReadOnlyList<ScPoint> vertices,
        double nominalRadius,
        out ScPoint proposedPoint)
    {
        ArgumentNullException.ThrowIfNull(modelSpace);
        ArgumentNullException.ThrowIfNull(propertyData);
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(vertices);

        // Invalid input throws here; PickTraverseOnScreen runs the same checks first and returns a
        // message instead.
        if (!int.TryParse(draft.LoopNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out int loopNumber) ||
            !int.TryParse(draft.StartingTraverseNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out int firstTraverseNumber))
        {
            throw new InvalidOperationException("Traverse editor loop or starting traverse is invalid.");
        }

        if (vertices.Count < 2)
        {
            throw new InvalidOperationException("Pick on Screen needs at least two points in the traverse preview.");
        }

        EnsureLayer(modelSpace, TraverseEditorDialogMetadataKeys.TraverseLineLayerName, TraverseEditorDialogMetadataKeys.LayerColorName, TraverseEditorDialogMetadataKeys.TraverseLineTypeName);

        // A negative nominal radius is clamped to zero, in which case the closing point equals the
        // first vertex and the closure error is zero.
        proposedPoint = TraverseEditorDialogPointRandomizer(vertices[0], Math.Max(0d, nominalRadius));
        ScPolyline previewTraverse = new(
            vertices,
            TraverseEditorDialogMetadataKeys.TraverseLineLayerName,
            TraverseEditorDialogMetadataKeys.EntityColorName,
            TraverseEditorDialogMetadataKeys.TraverseLineTypeName);
        // Inserting at index Vertices.Count appends the closing point after the last preview
        // vertex, so n vertices yield a polyline of n + 1 points.
        previewTraverse.InsertVertex(previewTraverse.Vertices.Count, proposedPoint);
        SeltaNoLineTypeScaleSettings lineTypeScale = PlotScaleCalculator.ReadLineTypeScaleSettings(propertyData, null);
        previewTraverse.SetLineTypeScale((float)lineTypeScale.LineTypeScale);
        // XData stores the loop number and then the first traverse number.
        previewTraverse.SetXData(new CadXData
        {
            ApplicationName = TraverseEditorDialogMetadataKeys.AppName,
            Items =
            [
                CadXDataItem.FromLongInteger(loopNumber),
                CadXDataItem.FromLongInteger(firstTraverseNumber)
            ]
        });

        return previewTraverse;
    }

    /// <summary>
    /// Synchronizes a transient traverse editor dialog snapshot with a proposed pick-on-screen preview.
    /// </summary>
    public TraverseEditorPickOnScreenResult ApplyPickResult(
        TraverseEditorDialogSnapshot draft,
        ScPoint? proposedPoint,
        IReadOnlyList<ScPoint> vertices,
        ScPoint proposedPreviewPoint,
        double nominalRadius)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(vertices);

        // Only the starting traverse number is needed here, for numbering the rows.
        if (!int.TryParse(draft.StartingTraverseNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out int firstTraverseNumber))
        {
            return TraverseEditorPickOnScreenResult.Create("Traverse editor starting traverse is invalid.", draft);
        }

        // Rows come from consecutive vertex pairs, so n vertices give n - 1 legs; with first
        // number 101 and three vertices, the rows are 101 to 102 and 102 to 103.
        IReadOnlyList<TraverseEditorRowSnapshot> rows = BuildTraverseEditorDialogPreviewRows(vertices, firstTraverseNumber);
        // Without a proposed point, the backsight text stays as it was in the draft. With one, it
        // is rewritten in the labelled form that TryParseLabeledNumber strips again.
        string proposedNorthing = proposedPoint.HasValue
            ? BuildTraverseEditorDialogProposedNorthingText(proposedPoint.Value)
            : draft.BackSightNorthing;
        string proposedEasting = proposedPoint.HasValue
            ? BuildTraverseEditorDialogProposedEastingText(proposedPoint.Value)
            : draft.BackSightEasting;

        // The draft is copied so the caller's snapshot is left untouched and only the returned
        // copy carries the pick results.
        TraverseEditorDialogSnapshot pickOnScreenDraft = draft with
        {
            PickOnScreen = true,
            Encoding = false,
            StartingNorthing = BuildTraverseEditorDialogProposedNorthingText(vertices[0]),
            StartingEasting = BuildTraverseEditorDialogProposedEastingText(vertices[0]),
            BackSightNorthing = proposedNorthing,
            BackSightEasting = proposedEasting,
            TotalLength = rows
                .Sum(row => TryParseDouble(row.Distance, out double distance) ? distance : 0)
                .ToString(SeltaNoInputFormatService.Get(),
                    CultureInfo.InvariantCulture),
            ErrorNorthing = (proposedPreviewPoint.Y - vertices[0].Y)
                .ToString(SeltaNoInputFormatService.Get(), CultureInfo.InvariantCulture),
            ErrorEasting = (proposedPreviewPoint.X - vertices[0].X)
                .ToString(SeltaNoInputFormatService.Get(), CultureInfo.InvariantCulture),
            LinearError = Math.Max(0, nominalRadius).ToString(SeltaNoInputFormatService.Get(),
                CultureInfo.InvariantCulture),
            Rows = rows
        };

        // The copied draft sums row distances by re-parsing their formatted text, counting any
        // that fail as 0. Its error is the closing point minus the first vertex; with radius 0.05
        // the two components combine to a length of about 0.05, which is also written as the
        // linear error.
        return new TraverseEditorPickOnScreenResult(
            true,
            false,
            $"Drew preview traverse with {vertices.Count} stations.",
            pickOnScreenDraft,
            1,
            vertices.Count,
            proposedPoint,
            vertices.ToArray());
    }

    /// <summary>
    /// The four text fields are only trimmed, not checked as numbers.
    /// </summary>
    public static IReadOnlyList<TraverseEditorRowSnapshot> ReadTraverseRows(string path)
    {
        List<TraverseEditorRowSnapshot> rows = [];
        foreach (string line in File.ReadLines(path))
        {
            string[] fields = line.Split(',');
            // Each line is split on commas and kept only with exactly four fields: occupied
            // station, observed station, azimuth and distance. Northing and easting stay empty,
            // and any other line is skipped without notice.
            if (fields.Length == 4)
            {
                rows.Add(new TraverseEditorRowSnapshot(
                    fields[0].Trim(),
                    fields[1].Trim(),
                    fields[2].Trim(),
                    fields[3].Trim(),
                    string.Empty,
                    string.Empty));
            }
        }

        return rows;
    }

    /// <summary>
    /// Creating the StreamWriter creates or overwrites the file. Only rows with all four fields
    /// non-blank are written, each joined with FieldSeparator, and northing and easting are not
    /// saved.
    /// </summary>
    public static void WriteTraverseRows(string path, TraverseEditorDialogSnapshot draft)
    {
        using StreamWriter writer = new(path);
        foreach (TraverseEditorRowSnapshot row in draft.Rows)
        {
            if (IsCompleteRow(row))
            {
                writer.WriteLine(string.Join(
                    TraverseEditorDialogMetadataKeys.FieldSeparator,
                    row.StationOccupied,
                    row.StationObserved,
                    row.Azimuth,
                    row.Distance));
            }
        }
    }

    /// <summary>
    /// Strips the label followed by either separator (ignoring case) and every FieldSeparator, then
    /// parses with invariant culture, allowing exponents and thousands separators. Null becomes
    /// empty and fails.
    /// </summary>
    public static bool TryParseLabeledNumber(string value, string label, out double result)
    {
        return double.TryParse(
            (value ?? string.Empty)
                .Replace(label + TraverseEditorDialogMetadataKeys.LoopStationMarkerSeparator, string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace(label + TraverseEditorDialogMetadataKeys.AlternateLabelSeparator, string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace(TraverseEditorDialogMetadataKeys.FieldSeparator, string.Empty, StringComparison.Ordinal)
                .Trim(),
            NumberStyles.Float | NumberStyles.AllowThousands,
            CultureInfo.InvariantCulture,
            out result);
    }

    private static bool TryCreatePoints(
        TraverseEditorDialogSnapshot draft,
        out List<ScPoint> vertices,
        out int firstTraverseNumber,
        out string? validationMessage)
    {
        // The out values are set first so they are defined on every failure path.
        vertices = new List<ScPoint>();
        firstTraverseNumber = 0;
        validationMessage = null;

        // The loop number only has to parse and its value is discarded; firstTraverseNumber is
        // filled by the second parse.
        if (!int.TryParse(draft.LoopNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out _) ||
            !int.TryParse(draft.StartingTraverseNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out firstTraverseNumber))
        {
            validationMessage = "Traverse editor loop or starting traverse is invalid.";
            return false;
        }

        if (!TryParseLabeledNumber(draft.StartingNorthing, "North", out double startingNorthing) ||
            !TryParseLabeledNumber(draft.StartingEasting, "East", out double startingEasting))
        {
            validationMessage = "Starting point is incomplete.";
            return false;
        }

        // Points are built as (easting, northing), so X is east and Y is north throughout;
        // coordinates are narrowed to float here.
        vertices.Add(new ScPoint((float)startingEasting, (float)startingNorthing, 0f));

        foreach (TraverseEditorRowSnapshot row in draft.Rows)
        {
            // Rows whose northing or easting does not parse are skipped without a message, so
            // there can be fewer vertices than rows.
            if (TryParseDouble(row.Northing, out double northing) &&
                TryParseDouble(row.Easting, out double easting))
            {
                vertices.Add(new ScPoint((float)easting, (float)northing, 0f));
            }
        }

        // A snapshot with no usable rows leaves only the start point and fails here.
        if (vertices.Count < 2)
        {
            validationMessage = "Traverse editor preview needs at least a starting point and one traverse point.";
            return false;
        }

        return true;
    }

    private static bool IsCompleteRow(TraverseEditorRowSnapshot row)
    {
        return !string.IsNullOrWhiteSpace(row.StationOccupied) &&
               !string.IsNullOrWhiteSpace(row.StationObserved) &&
               !string.IsNullOrWhiteSpace(row.Azimuth) &&
               !string.IsNullOrWhiteSpace(row.Distance);
    }

    private static bool TryParseDouble(string value, out double result)
    {
        // Trims the text, removes FieldSeparator and accepts plain float syntax; unlike
        // TryParseLabeledNumber, it neither strips labels nor allows thousands separators.
        return double.TryParse(
            (value ?? string.Empty).Trim().Replace(TraverseEditorDialogMetadataKeys.FieldSeparator, string.Empty, StringComparison.Ordinal),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out result);
    }

    private static ScPoint TraverseEditorDialogPointRandomizer(ScPoint origin, double radius)
    {
        if (radius <= 0d)
        {
            return origin;
        }

        // The angle is uniform in [0, 2π), so the point lies exactly radius away from origin in a
        // random direction, and each call gives a different point.
        double angle = Random.Shared.NextDouble() * 2d * Math.PI;
        return new ScPoint(
            origin.X + (float)(Math.Cos(angle) * radius),
            origin.Y + (float)(Math.Sin(angle) * radius),
            0f);
    }

    private static double GetTraverseStationTolerance(CadNodSidecarData data)
    {
        Dictionary<string, string> values = SidecarStore.CollectStringValues(data, TraverseEditorDialogMetadataKeys.PropertySection);
        // A missing or unparseable digit count falls back to 2, and a negative count becomes 0.
        int coordinateDigits = values.TryGetValue("CoordinateNumberOfDigits", out string? digitsText) &&
                               int.TryParse(digitsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedDigits)
            ? Math.Max(0, parsedDigits)
            : 2;
        // The tolerance is half a unit in the last coordinate digit: 2 digits give 0.005, 3 give
        // 0.0005, and 0 gives 0.5.
        double resolution = 0.5 * Math.Pow(10, -coordinateDigits);

        // The 1e-6 floor takes over from 6 digits on, where 0.5 × 10^-6 = 5e-7 would be smaller.
        return Math.Max(resolution, 1e-6);
    }

    private static string BuildMarkerText(CadDrawing modelSpace, ScPoint center, int traverseNumber, bool includeLoopNumber, CadNodSidecarData propertyData)
    {
        // When not asked, or when no match is found, the label is only the prefix and the traverse
        // number.
        string labelText = $"{TraverseEditorDialogMetadataKeys.TraverseStationPrefix}{traverseNumber}";
        if (!includeLoopNumber)
        {
            return labelText;
        }

        if (!TryResolveLoopNumberAtCoordinate(modelSpace, center, propertyData, out int loopNumber))
        {
            return labelText;
        }

        // The loop number sits between LoopStationMarkerSeparator and LoopStationMarkerSuffix.
        return $"{labelText}{TraverseEditorDialogMetadataKeys.LoopStationMarkerSeparator}{loopNumber}{TraverseEditorDialogMetadataKeys.LoopStationMarkerSuffix}";
    }

    private static bool TryResolveLoopNumberAtCoordinate(
        CadDrawing modelSpace,
        ScPoint center,
        CadNodSidecarData propertyData,
        out int loopNumber)
    {
        // loopNumber stays -1 when no vertex matches.
        loopNumber = -1;
        double tolerance = GetTraverseStationTolerance(propertyData);

        // Only polylines on TraverseLayerName (compared case-insensitively) are searched, in the
        // drawing's entity order, and the first match wins.
        foreach (ScPolyline polyline in modelSpace.Entities
                     .OfType<ScPolyline>()
                     .Where(IsTraverseLine))
        {
            for (int index = 0; index < polyline.Vertices.Count; index++)
            {
                ScPoint vertex = polyline.Vertices[index];
                // The match uses a square box rather than a circle: each axis difference is
                // checked on its own, so a point 0.004 off in both X and Y still matches at
                // tolerance 0.005.
                if (Math.Abs(vertex.X - center.X) > tolerance ||
                    Math.Abs(vertex.Y - center.Y) > tolerance)
                {
                    continue;
                }

                // The value reported is the 1-based position of the matching vertex in its
                // polyline, so the third vertex gives 3.
                loopNumber = index + 1;
                return true;
            }
        }

        return false;
    }

    private static bool IsTraverseLine(ScPolyline polyline)
    {
        return polyline.LayerName.Equals(TraverseEditorDialogMetadataKeys.TraverseLayerName, StringComparison.OrdinalIgnoreCase);
    }

    private static IReadOnlyList<TraverseEditorRowSnapshot> BuildTraverseEditorDialogPreviewRows(
        IReadOnlyList<ScPoint> vertices,
        int firstTraverseNumber)
    {
        List<TraverseEditorRowSnapshot> rows = [];
        for (int index = 0; index < vertices.Count - 1; index++)
        {
            ScPoint from = vertices[index];
            ScPoint to = vertices[index + 1];
            double n = to.Y - from.Y;
            double e = to.X - from.X;
            double distance = Math.Sqrt((n * n) + (e * e));
            // Atan2(e, n) measures clockwise from north. Adding 360 and taking the remainder maps
            // negative angles into [0, 360), so a leg due west gives -90 + 360 = 270.
            double azimuth = (Math.Atan2(e, n) * 180 / Math.PI + 360) % 360;
            // Each row carries its target vertex's northing and easting as text, which
            // TryCreatePoints can read back as vertices.
            rows.Add(new TraverseEditorRowSnapshot(
                (firstTraverseNumber + index).ToString(CultureInfo.InvariantCulture),
                (firstTraverseNumber + index + 1).ToString(CultureInfo.InvariantCulture),
                BuildTraverseEditorDialogAzimuthText(azimuth),
                distance.ToString(SeltaNoInputFormatService.Get(), CultureInfo.InvariantCulture),
                to.Y.ToString(SeltaNoInputFormatService.Get(), CultureInfo.InvariantCulture),
                to.X.ToString(SeltaNoInputFormatService.Get(), CultureInfo.InvariantCulture)));
        }

        return rows;
    }

    private static string BuildTraverseEditorDialogProposedNorthingText(ScPoint proposedPoint)
    {
        // The coordinate uses the coordinate format rather than the general input format used for
        // rows.
        return $"North{TraverseEditorDialogMetadataKeys.LoopStationMarkerSeparator}{proposedPoint.Y.ToString(SeltaNoInputFormatService.GetCoordinateFormat(), CultureInfo.InvariantCulture)}";
    }

    private static string BuildTraverseEditorDialogProposedEastingText(ScPoint proposedPoint)
    {
        return $"East{TraverseEditorDialogMetadataKeys.LoopStationMarkerSeparator}{proposedPoint.X.ToString(SeltaNoInputFormatService.GetCoordinateFormat(), CultureInfo.InvariantCulture)}";
    }

    private static string BuildTraverseEditorDialogAzimuthText(double azimuth)
    {
        // For example, 45.5 gives 45 degrees, 30 minutes and 0 seconds, written "045°3000".
        int degrees = (int)Math.Floor(azimuth);
        double fractional = azimuth - degrees;
        int minutes = (int)Math.Floor(fractional * 60);
        int seconds = (int)Math.Round((fractional * 60 - minutes) * 60);
        // Rounding can give 60 seconds, which carries into minutes and then degrees: 359.99999
        // becomes 59 minutes and 60 seconds, then 60 minutes, then 360 degrees, which wraps to
        // "000°0000".
        if (seconds == 60)
        {
            seconds = 0;
            minutes++;
        }
        if (minutes == 60)
        {
            minutes = 0;
            degrees++;
        }
        if (degrees == 360)
        {
            degrees = 0;
        }

        // Degrees use three digits and minutes and seconds two each, with no separator between
        // minutes and seconds.
        return $"{degrees:000}°{minutes:00}{seconds:00}";
    }

    private static void EnsureLayer(CadDrawing modelSpace, string name, string color, string lineType = "Continuous")
    {
        // Ensure returns the layer held by the drawing, which may be an existing one with other
        // properties.
        CadLayer ensuredLayer = modelSpace.Layers.Ensure(new CadLayer(name, color, lineType));
        // Color and line type are compared case-insensitively; if either differs, the layer is
        // updated and keeps its line weight.
        if (!ensuredLayer.ColorName.Equals(color, StringComparison.OrdinalIgnoreCase) ||
            !ensuredLayer.LineTypeName.Equals(lineType, StringComparison.OrdinalIgnoreCase))
        {
            modelSpace.UpdateLayerProperties(ensuredLayer, color, lineType, ensuredLayer.LineWeight);
        }
    }

    private static float GetLoopStationRadius(CadNodSidecarData propertyData)
    {
        Dictionary<string, string> properties = SidecarStore.CollectStringValues(propertyData, TraverseEditorDialogMetadataKeys.PropertySection);
        // Missing or unparseable values fall back to 1000 and 2, giving 1000 × 2 / 1000 = 2; a
        // diameter of 500 with factor 3 gives 1.5.
        float markerDiameter = ParseFloat(properties, "MarkerDiameter", 1000f);
        float markerFactor = ParseFloat(properties, "MarkerFactor", 2f);
        float diameter = markerDiameter * markerFactor / 1000f;
        // The negated comparison also catches NaN, so zero, negative or NaN sizes fall back to 2.
        if (!(diameter > 0f))
        {
            diameter = 2f;
        }

        return diameter;
    }

    private static float GetLoopStationDiameter(CadNodSidecarData propertyData)
    {
        // Half the station size with a 0.001 floor; with defaults this is 1.
        return MathF.Max(GetLoopStationRadius(propertyData) / 2f, 0.001f);
    }

    private static float ParseFloat(IReadOnlyDictionary<string, string> properties, string name, float fallback)
    {
        // Parsing uses invariant culture without thousands separators, so a value such as "1,5"
        // fails and the fallback is used.
        if (!properties.TryGetValue(name, out string? rawValue) ||
            !float.TryParse(rawValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
        {
            return fallback;
        }

        return parsed;
    }
}
