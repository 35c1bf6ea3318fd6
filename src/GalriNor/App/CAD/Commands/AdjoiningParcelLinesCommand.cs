/*
 * Runs a two-click command that draws a fixed-length line outward from a picked line or polyline.
 * The first click hit-tests for a line or polyline and fixes a base point on it. Pointer moves
 * then drive a dashed preview. The second click gives only a direction: the line's length is the
 * plotting scale divided by the survey drawing scale, read from preferences and sidecar data. The
 * new line goes on a dedicated layer with undo, and the inputs and results are written into the
 * sidecar data as one value set.
 */
using System.Globalization;
using CadImport;
using Collections;
using Geometry;
using SkiaSharp;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Creates a line of the active line type from a picked parcel line and records plotting scale, drawing scale
/// and calculated line-type scale in the drawing's sidecar data.
/// </summary>
public sealed class AdjoiningParcelLinesCommand : ICadCommand, IObjectPickCommand, IUsesPointInputSnapCommand, ISnapPointProvider, ICoordinateReader
{
    /// <summary>
    /// These three names style both the created line and the layer that PrepareAdjoiningParcelLayer
    /// creates or restyles.
    /// </summary>
    private const string LayerName = "AdjoiningParcelLine";
    private const string ColorName = "7 White";
    private const string LineTypeName = "Hidden";
    private readonly CadDrawing controller;
    private readonly CadNodSidecarData sidecarData;
    private readonly CommandHistory commandLinePromptState;
    /// <summary>
    /// Starts at the enum default, PickingObject, and moves to PlacingLine only after a valid base
    /// point is found.
    /// </summary>
    private PickingStep state;
    /// <summary>
    /// Kept only so its Id and handle can be written into the sidecar record.
    /// </summary>
    private ScEntity? selectedLine;
    private ScPoint? basePoint;
    /// <summary>
    /// The latest pointer position, read by Draw and TryReadPoint; it is stored in every state.
    /// </summary>
    private ScPoint? intersectionPoint;

    public AdjoiningParcelLinesCommand(CadDrawing controller, CadNodSidecarData sidecarData, CommandHistory commandLinePromptState)
    {
        this.controller = controller;
        this.sidecarData = sidecarData;
        this.commandLinePromptState = commandLinePromptState;
    }

    public string Name => CADResources.AdjoiningParcelLinesCommandName;
    public CadToolKind Tool => CadToolKind.Text;
    public bool IsComplete { get; private set; }
    public bool IsPickingObject => state == PickingStep.PickingObject && !IsComplete;
    /// <summary>
    /// Snapping is relative to the base point only while the second point is being placed.
    /// </summary>
    public ScPoint? SnapReferencePoint => state == PickingStep.PlacingLine ? basePoint : null;
    public CadToolMode InputMode
        => state == PickingStep.PlacingLine ? CadToolMode.Draw : CadToolMode.Select;

    public void Start() => commandLinePromptState.Record(CADResources.CommandAdjoiningParcelLinesSelectLinePrompt);

    public bool HandleTextInput(string text)
    {
        // Non-blank text is left unhandled (returns false); blank text ends the command, and
        // reports a cancellation only once the base point exists.
        if (!string.IsNullOrWhiteSpace(text))
            return false;
        IsComplete = true;
        if (state == PickingStep.PlacingLine)
            commandLinePromptState.Record(CADResources.CommandAdjoiningParcelLinesCancelled);
        return true;
    }

    public void HandlePointInput(ScPoint worldPoint)
    {
        if (state == PickingStep.PickingObject)
            SelectLineLikeCad(worldPoint);
        else
            CreateLineLikeCad(worldPoint);
    }

    public void HandlePointMove(ScPoint worldPoint) => intersectionPoint = worldPoint;

    public void Draw(SKCanvas canvas, ViewTransform view, bool dark)
    {
        // The preview needs both the base point and a pointer position, so nothing is drawn before
        // the first move after selection.
        if (state != PickingStep.PlacingLine || basePoint is not { } origin || intersectionPoint is not { } target)
            return;
        using var paint = new SKPaint();
        paint.Color = dark ? SKColors.LightGray : SKColors.DimGray;
        paint.IsAntialias = true;
        paint.StrokeWidth = 1.5f;
        paint.Style = SKPaintStyle.Stroke;
        // The dash pattern is 8 units on and 6 off, in screen units, because the line is drawn
        // after WorldToScreen.
        paint.PathEffect = SKPathEffect.CreateDash(new[] { 8f, 6f }, 0f);
        canvas.DrawLine(view.WorldToScreen(origin), view.WorldToScreen(target), paint);
    }

    public void Cancel() => IsComplete = true;

    public bool TryReadPoint(out double dx, out double dy)
    {
        dx = 0d;
        dy = 0d;
        // dx and dy are still filled when the offset is shorter than 1e-9, but the result is
        // false; for example, base (10,5) and pointer (13,9) give dx 3, dy 4, length 5 and true.
        if (state != PickingStep.PlacingLine || basePoint is not { } origin || intersectionPoint is not { } target)
            return false;
        dx = target.PreciseX - origin.PreciseX;
        dy = target.PreciseY - origin.PreciseY;
        return Math.Sqrt(dx * dx + dy * dy) > 1e-9;
    }

    private void SelectLineLikeCad(ScPoint worldPoint)
    {
        // The pick tolerance is given in screen pixels, so how far away a click can hit depends on
        // the zoom.
        var selected = controller.HitTestEntityWithTolerance(worldPoint, controller.PickToleranceScreenPixels);
        // Any other pick, including a miss, reprompts and leaves the state at PickingObject.
        if (selected is not (ScPolyline or ScLine))
        {
            commandLinePromptState.Record(CADResources.CommandAdjoiningParcelLinesInvalidSelection);
            commandLinePromptState.Record(CADResources.CommandAdjoiningParcelLinesSelectLinePrompt);
            return;
        }

        selectedLine = selected;
        // A polyline yields its nearest vertex, and a line yields its nearer endpoint; a tie goes
        // to End because the comparison is strict.
        basePoint = selected switch
        {
            ScPolyline polyline => ClosestPointOnPolyline(polyline, worldPoint),
            ScLine line => ScPoint.PreciseDistance(worldPoint, line.Start) < ScPoint.PreciseDistance(worldPoint, line.End) ? line.Start : line.End,
            _ => null
        };

        // Null here comes from a polyline with no vertices; the command then ends instead of
        // reprompting.
        if (basePoint is not { } origin)
        {
            commandLinePromptState.Record(CADResources.CommandAdjoiningParcelLinesSelectionFailed);
            IsComplete = true;
            return;
        }
        commandLinePromptState.Record(string.Create(CultureInfo.InvariantCulture, $"{CADResources.CommandAdjoiningParcelLinesPickPointPrompt} ({origin.PreciseX:F4}, {origin.PreciseY:F4})"));
        commandLinePromptState.Record(CADResources.CommandAdjoiningParcelLinesDragPreview);
        // The state changes last, so the next click goes to CreateLineLikeCad.
        state = PickingStep.PlacingLine;
    }

    private void CreateLineLikeCad(ScPoint worldPoint)
    {
        if (basePoint is not { } origin)
        {
            IsComplete = true;
            return;
        }
        var dx = worldPoint.PreciseX - origin.PreciseX;
        var dy = worldPoint.PreciseY - origin.PreciseY;
        // Only the direction of the click is used; the distance to the click is thrown away later
        // in favour of calculatedScale.
        var distance = Math.Sqrt(dx * dx + dy * dy);
        // A click on the base point keeps the command in PlacingLine and asks again.
        if (distance <= 1e-9)
        {
            commandLinePromptState.Record(CADResources.CommandAdjoiningParcelLinesZeroLengthLine);
            commandLinePromptState.Record(CADResources.CommandAdjoiningParcelLinesDragPreview);
            return;
        }

        var settings = PlotScaleCalculator.ReadLineTypeScale(sidecarData, null);
        var plottingScale = settings.PlottingScale;
        var drawingScale = ReadDouble(SeltaNoLineTypeScaleService.KeySurveyDrawingScale, 40d);
        // A plotting scale that is not finite or not positive falls back to 1000, and a bad
        // drawing scale falls back to 40.
        if (!double.IsFinite(plottingScale) || plottingScale <= 0d)
            plottingScale = 1000d;
        if (!double.IsFinite(drawingScale) || drawingScale <= 0d)
            drawingScale = 40d;
        // With the defaults, 1000 / 40 gives a line length of 25 world units.
        var calculatedScale = plottingScale / drawingScale;
        var lineTypeScale = settings.LineTypeScale;
        // Base plus unit direction times length: base (0,0), click (3,4), length 25 gives unit
        // (0.6,0.8) and end (15,20).
        var endPoint = new ScPoint(origin.PreciseX + dx / distance * calculatedScale, origin.PreciseY + dy / distance * calculatedScale);

        // The layer is prepared before the line is added, so the line lands on an existing, styled
        // layer.
        PrepareAdjoiningParcelLayer();
        var line = new ScLine(origin, endPoint, LayerName, ColorName, LineTypeName);
        // The applied scale is floored at 0.01 and cast to float, while the sidecar records the
        // unclamped settings value.
        line.SetLineTypeScale((float)Math.Max(lineTypeScale, 0.01));
        controller.AddEntityWithUndo(line);

        // Keys are case-insensitive, and numbers are written in invariant culture; createdAtUtc
        // uses the round-trip "O" format.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["command"] = Name,
            ["objectType"] = "ScLine",
            ["lineTypeScope"] = "world",
            ["sourceEntityId"] = selectedLine?.Id.ToString() ?? string.Empty,
            ["sourceLineDescription"] = selectedLine?.EnsureHandle() ?? string.Empty,
            ["basePointX"] = origin.PreciseX.ToString(CultureInfo.InvariantCulture),
            ["basePointY"] = origin.PreciseY.ToString(CultureInfo.InvariantCulture),
            ["intersectionPointX"] = worldPoint.PreciseX.ToString(CultureInfo.InvariantCulture),
            ["intersectionPointY"] = worldPoint.PreciseY.ToString(CultureInfo.InvariantCulture),
            [CadNodSidecarKeys.PlottingScale] = plottingScale.ToString(CultureInfo.InvariantCulture),
            [SeltaNoLineTypeScaleService.KeySurveyDrawingScale] = drawingScale.ToString(CultureInfo.InvariantCulture),
            [SeltaNoLineTypeScaleService.KeyCalculatedLineTypeScale] = calculatedScale.ToString(CultureInfo.InvariantCulture),
            [CadNodSidecarKeys.LineTypeScale] = lineTypeScale.ToString(CultureInfo.InvariantCulture),
            ["lineType"] = LineTypeName,
            ["layerName"] = LayerName,
            ["createdAtUtc"] = DateTimeOffset.UtcNow.ToString("O")
        };
        SidecarStore.StoreValueSet(sidecarData, CadLineTypeScaleSidecarManager.SaveSettingsDictionaryName, values, true);

        commandLinePromptState.Record(string.Create(CultureInfo.InvariantCulture, $"Plotting scale={plottingScale}"));
        commandLinePromptState.Record(string.Create(CultureInfo.InvariantCulture, $"Line type scale={lineTypeScale}"));
        commandLinePromptState.Record(string.Create(CultureInfo.InvariantCulture, $"Base ({origin.PreciseX:F4}, {origin.PreciseY:F4}) End ({endPoint.PreciseX:F4}, {endPoint.PreciseY:F4})"));
        IsComplete = true;
    }

    private void PrepareAdjoiningParcelLayer()
    {
        // AddIfMissing returns the existing or the new layer, and the next two lines restyle it
        // either way.
        var layer = controller.Layers.AddIfMissing(new CadLayer(LayerName, ColorName, LineTypeName));
        layer.ColorName = ColorName;
        layer.LineTypeName = LineTypeName;
    }

    private static ScPoint? ClosestPointOnPolyline(ScPolyline polyline, ScPoint point)
    {
        if (polyline.Vertices.Count == 0)
            return null;
        var bestDistance = double.MaxValue;
        var bestIndex = 0d;
        for (var i = 0; i < polyline.SegmentCount; i++)
        {
            // Segments that cannot be read are skipped; if none are read, bestIndex stays 0 and
            // the first vertex is returned.
            if (!polyline.TryGetSegment(i, out var start, out var end))
                continue;
            var t = ClosestT(point, start, end);
            var projected = new ScPoint(start.PreciseX + (end.PreciseX - start.PreciseX) * t, start.PreciseY + (end.PreciseY - start.PreciseY) * t);
            var projectedDistance = ScPoint.PreciseDistance(point, projected);
            if (projectedDistance < bestDistance)
            {
                bestDistance = projectedDistance;
                // The best hit is encoded as segment index plus fraction, e.g. segment 2 at t =
                // 0.6 gives 2.6.
                bestIndex = i + t;
            }
        }
        // The fraction is rounded to the nearest vertex, with 0.5 going to the segment's end; the
        // modulo wraps a closing segment's end back to vertex 0 (4 vertices, 3.7 → 4 → 0).
        var index = (int)Math.Round(bestIndex, MidpointRounding.AwayFromZero) % polyline.Vertices.Count;
        return polyline.Vertices[index];
    }

    /// <summary>
    /// Projects the point onto the segment, clamped to 0..1; a degenerate segment gives 0. Start
    /// (0,0), end (10,0) and point (4,3) give 40 / 100 = 0.4.
    /// </summary>
    private static double ClosestT(ScPoint point, ScPoint start, ScPoint end)
    {
        var vx = end.PreciseX - start.PreciseX;
        var vy = end.PreciseY - start.PreciseY;
        var lengthSquared = vx * vx + vy * vy;
        return lengthSquared <= 1e-12
            ? 0d
            : Math.Clamp(((point.PreciseX - start.PreciseX) * vx + (point.PreciseY - start.PreciseY) * vy) / lengthSquared, 0d, 1d);
    }

    private double ReadDouble(string key, double fallback)
    {
        // Merged preferences win over the sidecar value, and parsing tries invariant culture
        // before the current culture, so a failed parse or an empty value yields the fallback.
        var value = PreferencesSidecar.LoadMergedPreferences(sidecarData, null).TryGetValue(key, out var preference)
            ? preference
            : ReadSidecarValue(key);
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            || double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed)
            ? parsed
            : fallback;
    }

    private string ReadSidecarValue(string key)
    {
        // Looks in the named dictionary first, then in KeyValueData, and returns an empty string
        // when neither holds the key.
        if (sidecarData.Dictionaries.TryGetValue(SeltaNoLineTypeScaleService.DictionaryName, out var dictionary)
            && dictionary.TryGetValue(key, out var dictionaryValue))
            return Convert.ToString(dictionaryValue, CultureInfo.InvariantCulture) ?? string.Empty;
        return sidecarData.KeyValueData.TryGetValue(key, out var value)
            ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
            : string.Empty;
    }

    private enum PickingStep
    {
        PickingObject,
        PlacingLine
    }
}
