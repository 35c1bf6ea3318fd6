/*
 * Builds a terrain breakline as a polyline from points the user picks, where every vertex is
 * snapped to a surveyed or CAD point rather than to the raw cursor position. Start caches one pick
 * per visible entity that can supply a point. HandlePointInput resolves each click against that
 * cache and appends the point. HandleTextInput ends the run, either open or closed. Finish ensures
 * the target layer exists, adds the polyline with undo and reports the result through the optional
 * callback. Most of the code works out a point number, description and elevation for survey-point
 * blocks from attributes, XData, nested text or nearby text.
 */
using CadImport;
using Collections;
using Geometry;
using Platform;
using SkiaSharp;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Terrain;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// AutoCAD-style breakline creation command.
///
/// Behaves like <c>Polyline</c>:
///   1. First pick anchors the polyline start
///   2. Each subsequent pick extends the polyline
///   3. Rubber-band preview shows the next segment
///   4. <c>X2</c> / <c>CLOSE</c> closes the polyline
///   5. <c>X</c> / <c>XC</c> / Enter finishes without closing
///
/// Produces a <see cref="ScPolyline"/> on the configured breakline layer.
/// </summary>
public sealed class CreateBreaklineCommand : TinCommandBase, IObjectPickCommand, IUsesPointInputSnapCommand, ISnapPointProvider, ICoordinateReader, ICursorModeProvider
{
    /// <summary>
    /// Turns the collected vertices and options into the polyline entity that Finish adds to the
    /// drawing.
    /// </summary>
    private readonly BreaklineService _breaklines = new();
    /// <summary>
    /// Filled by CacheReferencePoints and keyed by entity id, so an entity found by hit-testing can
    /// be mapped straight to its cached point.
    /// </summary>
    private readonly Dictionary<Guid, BreaklinePick> _referencePointsByEntityId = [];
    /// <summary>
    /// The same cached picks in entity order; the screen-distance search walks this list.
    /// </summary>
    private readonly List<BreaklinePick> _referencePoints = [];
    /// <summary>
    /// Vertices in pick order. They become the polyline, and the last one anchors both the rubber
    /// band and the snap reference.
    /// </summary>
    private readonly List<ScPoint> _vertices = [];
    /// <summary>
    /// Called only from Finish, so a cancel or a blank-text exit with fewer than two vertices never
    /// calls it.
    /// </summary>
    private readonly Action<CreateBreaklineResult>? _completed;
    private BreaklineCreationOptions _options;
    /// <summary>
    /// Last cursor position from HandlePointMove; Cancel and Finish reset it to null.
    /// </summary>
    private ScPoint? _rubberBand;

    /// <summary>
    /// Uses the plugin default options and no completion callback.
    /// </summary>
    public CreateBreaklineCommand(CadDrawing engine, CommandHistory commandLine)
        : this(engine, commandLine, BreaklineService.PluginDefaultOptions)
    {
    }

    public CreateBreaklineCommand(
        CadDrawing engine,
        CommandHistory commandLine,
        BreaklineCreationOptions options,
        Action<CreateBreaklineResult>? completed = null)
        : base(engine, commandLine, "CREATE BREAKLINE (PLIN)", CadToolKind.Mirror)
    {
        // Options are normalized here and again at Start, so any options set after construction
        // are normalized too.
        _options = options.Normalized();
        _completed = completed;
    }

    public override CadToolMode InputMode => CadToolMode.Draw;
    public CadCursorMode CursorMode => CadCursorMode.List;

    /// <summary>
    /// Stays true until the command completes, so every click is handled as an object pick.
    /// </summary>
    public bool IsPickingObject => !IsComplete;
    public bool UsesPointInputSnap => true;

    public bool AllowObjectSnap => true;

    /// <summary>
    /// Snapping measures from the last placed vertex; the value is null until the first vertex
    /// exists.
    /// </summary>
    public ScPoint? SnapReferencePoint =>
        _vertices.Count > 0
            ? _vertices[^1]
            : null;

    public override void Start()
    {
        _options = _options.Normalized();
        // The cache is built once per Start, so entities added or shown later cannot be picked
        // until the command starts again.
        CacheReferencePoints();
        CommandLine.Record("BREAKLINE");
        CommandLine.Record("Select a breakline button or toolbar item to start a new breakline.");
        CommandLine.Record("Layer: " + _options.LayerName);
        // The configured colour name is printed as its ACI number.
        CommandLine.Record($"Color: {LayerStandards.ColorNameToAci(_options.ColorName)}");
        CommandLine.Record($"Use as TIN surface: {_options.IsTinable}");
        CommandLine.Record("Pick surveyed point: Use the point under the cursor. Pick object: Click a line, polyline, arc, or circle whose vertices become breakline points.");
        CommandLine.Record("Command: ");
    }

    public override void HandlePointInput(ScPoint point)
    {
        // The cursor only selects a point. When nothing resolves, the message depends on whether a
        // hit object was found that has no usable point.
        if (!TryResolvePickedReferencePoint(point, out var pickedReferencePoint, out var objectPickWithoutPointFound))
        {
            CommandLine.Record(objectPickWithoutPointFound
                ? "No surveyed point or supported measured object under the cursor."
                : "No surveyed point under the cursor.");
            CommandLine.Record("Command: ");
            return;
        }

        // The stored vertex is the resolved point with its own elevation, not the clicked
        // location.
        _vertices.Add(pickedReferencePoint.Point);
        CommandLine.Record(
            $"Breakline vertex {_vertices.Count}: {pickedReferencePoint.Point.PreciseX:F4}, {pickedReferencePoint.Point.PreciseY:F4}, {pickedReferencePoint.Point.PreciseZ:F4}.");
        CommandLine.Record("Command: ");
    }

    public override bool HandleTextInput(string text)
    {
        // Trimming means blank or whitespace-only input becomes "", which counts as Enter.
        var t = text.Trim().ToUpperInvariant();
        // "X", "XC" or Enter finishes an open polyline only with at least two vertices; with
        // fewer, "X" and "XC" fall through and are rejected.
        if (t == "XC" || t == "X" || t == "")
        {
            if (_vertices.Count >= 2)
            {
                Finish(closed: false);
                return true;
            }
        }
        // Closing needs at least three vertices; "X2" or "CLOSE" with fewer falls through and
        // returns false.
        if (t == "X2" || t == "CLOSE")
        {
            if (_vertices.Count >= 3)
            {
                Finish(closed: true);
                return true;
            }
        }
        // Reached only by blank input with fewer than two vertices. The command completes without
        // creating a polyline: "cancelled" with none, "finished" with one.
        if (string.IsNullOrWhiteSpace(t))
        {
            CommandLine.Record(_vertices.Count == 0
                ? "Breakline cancelled."
                : "Breakline finished.");
            IsComplete = true;
            return true;
        }
        return false;
    }

    public override void HandlePointMove(ScPoint point)
    {
        _rubberBand = point;
    }

    public override void Draw(SKCanvas canvas, ViewTransform vp, bool isFrozen)
    {
        // Nothing is drawn before the first vertex, because the rubber band needs an anchor.
        if (_vertices.Count == 0) return;
        using var pen = new SKPaint
        {
            Color = SKColors.DeepSkyBlue,
            IsAntialias = true,
            StrokeWidth = 1.5f,
            Style = SKPaintStyle.Stroke,
        };
        // Draw existing segments.
        for (int i = 0; i < _vertices.Count - 1; i++)
            canvas.DrawLine(vp.WorldToScreen(_vertices[i]), vp.WorldToScreen(_vertices[i + 1]), pen);
        // Rubber band to cursor.
        if (_rubberBand is ScPoint rb)
            canvas.DrawLine(vp.WorldToScreen(_vertices[^1]), vp.WorldToScreen(rb), pen);
    }

    /// <summary>
    /// Reports the direction of the last segment as a delta from the second-to-last vertex to the
    /// last vertex.
    /// </summary>
    public bool TryReadPoint(out double dx, out double dy)
    {
        dx = 0;
        dy = 0;
        if (_vertices.Count < 2)
        {
            return false;
        }

        dx = _vertices[^1].PreciseX - _vertices[^2].PreciseX;
        dy = _vertices[^1].PreciseY - _vertices[^2].PreciseY;
        // Returns false when both components are within 1e-4, so a zero-length last segment gives
        // no direction.
        return Math.Abs(dx) > 1e-4 || Math.Abs(dy) > 1e-4;
    }

    public override void Cancel()
    {
        _vertices.Clear();
        _rubberBand = null;
        CommandLine.Record("Breakline cancelled.");
        base.Cancel();
    }

    private void Finish(bool closed)
    {
        // The layer is created or updated before the entity is added, so the new polyline always
        // has its layer in the drawing.
        Engine.Layers.AddOrUpdate(
            new CadLayer(
                _options.LayerName,
                _options.ColorName,
                _options.LineTypeName,
                _options.LineWeight));

        var pl = _breaklines.CreateBreaklineFromOptions(_vertices, _options, closed);
        // A single-item list puts the polyline into one undo step labelled "Create Breakline".
        Engine.AddEntitiesWithUndo(new SingleItemList<ScEntity>(pl), "Create Breakline");
        _rubberBand = null;

        CommandLine.Record(closed
            ? $"Created closed breakline polyline with {_vertices.Count} vertices."
            : $"Created breakline polyline with {_vertices.Count} vertices.");
        // The callback runs after the entity is in the drawing and before the command is marked
        // complete.
        _completed?.Invoke(new CreateBreaklineResult(
            pl,
            _vertices.Count,
            closed,
            _options.IsTinable,
            _options.LayerName,
            false));
        IsComplete = true;
    }

    private void CacheReferencePoints()
    {
        // Clearing first keeps a second Start from holding on to picks from a previous run.
        _referencePointsByEntityId.Clear();
        _referencePoints.Clear();

        foreach (var entity in Engine.Entities)
        {
            // Hidden entities and entities that cannot supply a point are left out of the cache.
            if (!Engine.IsEntityVisible(entity) || !TryCreateReferencePoint(entity, out var referencePoint))
            {
                continue;
            }

            _referencePointsByEntityId[entity.Id] = referencePoint;
            _referencePoints.Add(referencePoint);
        }
    }

    private bool TryResolvePickedReferencePoint(
        ScPoint worldPoint,
        out BreaklinePick referencePoint,
        out bool objectPickWithoutPointFound)
    {
        referencePoint = default;
        objectPickWithoutPointFound = false;

        // A cached point near the cursor on screen wins over any object under the cursor.
        if (TryResolveScreenNearestReferencePoint(worldPoint, out referencePoint))
        {
            return true;
        }

        // As a fallback, the first hit entity that has a cached point supplies that point, even if
        // the point lies away from the click.
        foreach (var entity in Engine.HitTestEntities(worldPoint, Engine.PickToleranceScreenPixels))
        {
            if (_referencePointsByEntityId.TryGetValue(entity.Id, out referencePoint))
            {
                return true;
            }

            // Set for each hit without a cached point. It only affects the message when no later
            // hit resolves.
            objectPickWithoutPointFound = true;
        }

        return false;
    }

    private bool TryResolveScreenNearestReferencePoint(
        ScPoint worldPoint,
        out BreaklinePick referencePoint)
    {
        referencePoint = default;
        if (_referencePoints.Count == 0)
        {
            return false;
        }

        // Distances are measured in screen pixels, so the pick radius stays the same at every zoom
        // level.
        var screenPoint = Engine.Viewport.WorldToScreen(worldPoint);
        // The pick tolerance is raised to at least one pixel, so a zero tolerance can still match
        // a point under the cursor.
        double tolerance = Math.Max(Engine.PickToleranceScreenPixels, 1f);
        var toleranceSquared = tolerance * tolerance;
        var found = false;
        for (var i = 0; i < _referencePoints.Count; i++)
        {
            var candidate = _referencePoints[i];
            var candidateScreen = Engine.Viewport.WorldToScreen(candidate.Point);
            double dx = candidateScreen.X - screenPoint.X;
            double dy = candidateScreen.Y - screenPoint.Y;
            var distanceSquared = dx * dx + dy * dy;
            if (distanceSquared > toleranceSquared)
            {
                continue;
            }

            // The radius shrinks to each accepted distance, so the closest point wins and a later
            // candidate wins a tie. For example, with tolerance 5 (25 squared), a point at 3 px
            // makes the threshold 9, and a later point at 4 px (16) is skipped.
            toleranceSquared = distanceSquared;
            referencePoint = candidate;
            found = true;
        }

        return found;
    }

    private bool TryCreateReferencePoint(ScEntity entity, out BreaklinePick referencePoint)
    {
        referencePoint = default;
        // Sources are tried in order: the TIN service's survey point, then a plain CAD point, then
        // a block with the survey-point block name.
        if (TinSurfaceService.TryGetSurveyPoint(entity, out var surveyPoint)
            && surveyPoint is not null)
        {
            referencePoint = new BreaklinePick(
                new ScPoint(surveyPoint.Easting, surveyPoint.Northing, surveyPoint.Elevation),
                string.IsNullOrWhiteSpace(surveyPoint.PointNumber)
                    ? "Surveyed point"
                    : "Surveyed point " + surveyPoint.PointNumber,
                surveyPoint.PointNumber,
                surveyPoint.Description);
            return true;
        }

        if (entity is ScPointEntity pointEntity)
        {
            referencePoint = new BreaklinePick(
                new ScPoint(
                    pointEntity.Position.PreciseX,
                    pointEntity.Position.PreciseY,
                    pointEntity.Elevation),
                "CAD point",
                string.Empty,
                string.Empty);
            return true;
        }

        // The block name is compared with the default survey-point block name without regard to
        // case.
        if (entity is ScBlockReference block
            && block.BlockName.Equals(
                SurveyPointExportService.DefaultBlockName,
                StringComparison.OrdinalIgnoreCase))
        {
            // Attribute tags are tried in priority order; the first tag with a non-blank value
            // gives the point number.
            var pointNumber = FirstAttributeValue(
                block,
                SurveyPointExportService.PointNumberAttributeTag,
                SurveyPointExportService.LegacyNameAttributeTag,
                SurveyPointExportService.ExplicitIdAttributeTag,
                SurveyPointExportService.LegacyIdAttributeTag,
                SurveyPointExportService.ExportPointIdAttributeTag,
                SurveyPointExportService.ExportPointNumberAttributeTag);
            // Without a point-number attribute, the point-id XData entry is used next.
            if (string.IsNullOrWhiteSpace(pointNumber))
            {
                pointNumber = GetPrefixedXDataValue(
                    block,
                    SurveyXDataService.PointId) ?? string.Empty;
            }
            // As a last resort, the first attribute made only of letters, digits, '-' or '_' is
            // taken as the identifier.
            if (string.IsNullOrWhiteSpace(pointNumber))
            {
                pointNumber = FindIdentifierAttributeValue(block) ?? string.Empty;
            }

            var description = FirstAttributeValue(
                block,
                SurveyPointExportService.DescriptionAttributeTag,
                SurveyPointExportService.CodeAttributeTag,
                SurveyPointExportService.ExportDescriptionAttributeTag);
            if (string.IsNullOrWhiteSpace(description))
            {
                description = GetPrefixedXDataValue(
                    block,
                    SurveyXDataService.Description) ?? string.Empty;
            }

            // Every source except the nearby-text search is evaluated up front; that search runs
            // only when all the others fail, because it scans every text entity in the drawing.
            var hasPointZ = TryGetPointZ(block, out var pointZ);
            var hasNamedElevation = TryGetNamedElevation(block, out var namedElevation);
            // The point number is passed in so that its own text is not mistaken for an elevation.
            var hasNamedSegment = TryGetAttributeElevation(block, pointNumber, out var namedSegmentElevation);
            var hasFlattenedSegment = TryGetBlockTextElevation(block, pointNumber, out var flattenedSegmentElevation);
            // A non-zero insertion Z counts as a real elevation; anything within 1e-9 of zero is
            // treated as unset.
            var hasInsertionZ = Math.Abs(block.InsertionPoint.PreciseZ) > 1e-9;
            // Priority: XData point Z, then a named elevation attribute, then an elevation-like
            // attribute value, then text inside the block, then a non-zero insertion Z, then
            // nearby drawing text. If all of these fail, the near-zero insertion Z is used.
            var elevation = hasPointZ
                ? pointZ
                : hasNamedElevation
                    ? namedElevation
                : hasNamedSegment
                    ? namedSegmentElevation
                    : hasFlattenedSegment
                        ? flattenedSegmentElevation
                        : hasInsertionZ
                            ? block.InsertionPoint.PreciseZ
                            : TryGetNearbyElevation(block, pointNumber, out var nearbyElevation)
                                ? nearbyElevation
                                : block.InsertionPoint.PreciseZ;

            referencePoint = new BreaklinePick(
                new ScPoint(
                    block.InsertionPoint.PreciseX,
                    block.InsertionPoint.PreciseY,
                    elevation),
                "Surveyed point",
                pointNumber,
                description);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Attributes are fetched again for each tag, so the order of the tags, not the order of the
    /// attributes, decides which value wins.
    /// </summary>
    private static string? FirstAttributeValue(ScBlockReference block, params string[] tags)
    {
        foreach (var tag in tags)
        {
            var attribute = block
                .GetAttributes(includeConstants: true)
                .FirstOrDefault(candidate => candidate.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase));
            if (attribute is not null && !string.IsNullOrWhiteSpace(attribute.Value))
            {
                return attribute.Value.Trim();
            }
        }

        // Returns an empty string rather than null when no tag has a value.
        return string.Empty;
    }

    private static bool TryGetNamedElevation(ScBlockReference block, out double elevation)
    {
        elevation = 0;
        // The XData elevation key is also accepted as an attribute tag here.
        var value = FirstAttributeValue(
            block,
            SurveyPointExportService.ElevationAttributeTag,
            SurveyPointExportService.ProcAttributeTag,
            SurveyPointExportService.LegacyElevationAttributeTag,
            SurveyPointExportService.ExportElevationAttributeTag,
            SurveyXDataService.Elevation);
        // The value must parse as an invariant-culture number; a tag holding non-numeric text
        // counts as no elevation.
        return !string.IsNullOrWhiteSpace(value) && TryParseNumber(value, out elevation);
    }

    private static string? FindIdentifierAttributeValue(ScBlockReference block)
    {
        // Attribute values are trimmed before the character test, so surrounding spaces do not
        // disqualify a value.
        return block
            .GetAttributes(includeConstants: true)
            .Select(attribute => attribute.Value?.Trim())
            .FirstOrDefault(value =>
                !string.IsNullOrWhiteSpace(value)
                && value!.All(c => char.IsLetterOrDigit(c) || c is '-' or '_'));
    }

    private static bool TryGetAttributeElevation(ScBlockReference block, string expectedId, out double elevation)
    {
        // Checks every attribute value, constant attributes included, except the one equal to the
        // point number.
        return TryGetElevation(
            block.GetAttributes(includeConstants: true).Select(attribute => attribute.Value),
            expectedId,
            out elevation);
    }

    private static bool TryGetBlockTextElevation(ScBlockReference block, string expectedId, out double elevation)
    {
        // Searches text entities nested in the block after it is flattened.
        return TryGetElevation(
            block.GetFlattenedEntities().OfType<ScText>().Select(text => text.TextString),
            expectedId,
            out elevation);
    }

    private static string? GetPrefixedXDataValue(ScEntity entity, string prefix)
    {
        // An XData string of the form prefix, separator, value gives its trimmed value; the prefix
        // match ignores case, and the result is null when no item matches.
        var prefixWithSeparator = prefix + SurveyXDataService.KeyValueSeparator;
        return entity.XData.Items
            .Select(item => item.StringValue)
            .FirstOrDefault(value => value?.StartsWith(prefixWithSeparator, StringComparison.OrdinalIgnoreCase) == true)?
            [prefixWithSeparator.Length..]
            .Trim();
    }

    private static bool TryGetPointZ(ScEntity entity, out double elevation)
    {
        elevation = 0;
        // A missing XData entry gives null, which fails to parse, so this returns false.
        return TryParseNumber(GetPrefixedXDataValue(entity, SurveyXDataService.PointZ), out elevation);
    }

    private bool TryGetNearbyElevation(
        ScBlockReference block,
        string expectedValue,
        out double elevation)
    {
        elevation = 0;
        // The radius scales with the block: five times the larger absolute scale (at least 1),
        // never below 25. A scale of 2 gives 25; a scale of 8 gives 40.
        var searchRadius = Math.Max(Math.Max(Math.Max(Math.Abs(block.ScaleX), Math.Abs(block.ScaleY)), 1.0) * 5.0, 25.0);
        var bestDistance = double.PositiveInfinity;
        var found = false;

        foreach (var text in Engine.Entities.OfType<ScText>())
        {
            if (!Engine.IsEntityVisible(text)
                || text.IsRenderSuppressed
                || !LooksLikeElevation(text.TextString, out var candidateElevation)
                || TextMatches(text.TextString, expectedValue))
            {
                continue;
            }

            var dx = text.InsertionPoint.PreciseX - block.InsertionPoint.PreciseX;
            var dy = text.InsertionPoint.PreciseY - block.InsertionPoint.PreciseY;
            var distance = Math.Sqrt(dx * dx + dy * dy);
            if (distance > searchRadius)
            {
                continue;
            }

            // Text to the left of the block is penalized by the full radius, and vertical offset
            // adds a quarter weight. With radius 25, text at (3, 1) scores about 3.41, while text
            // at (-1, 0) scores 26, so the text on the right wins.
            var dxWeight = dx >= 0 ? 0 : searchRadius;
            var score = distance + dxWeight + Math.Abs(dy) * 0.25;
            // A strict comparison keeps the earlier text when two candidates score the same.
            if (score >= bestDistance)
            {
                continue;
            }

            bestDistance = score;
            elevation = candidateElevation;
            found = true;
        }

        return found;
    }

    private static bool TryGetElevation(
        IEnumerable<string?> values,
        string expectedValue,
        out double elevation)
    {
        elevation = 0;
        // Each candidate records whether its text had a decimal point, since decimal values are
        // preferred as elevations.
        var candidates = new List<(double Elevation, bool HasDecimal)>();

        foreach (var value in values)
        {
            var trimmed = value?.Trim() ?? string.Empty;
            if (trimmed.Length == 0)
            {
                continue;
            }

            // Text equal to the point number is skipped, so an id such as "125" is not read as an
            // elevation.
            if (TextMatches(trimmed, expectedValue))
            {
                continue;
            }

            if (!LooksLikeElevation(trimmed, out var numberValue))
            {
                continue;
            }

            candidates.Add((numberValue, trimmed.Contains('.', StringComparison.Ordinal)));
        }

        if (candidates.Count == 0)
        {
            return false;
        }

        // Takes the first candidate with a decimal point. Given "12" and "101.35", the result is
        // 101.35.
        elevation = candidates.FirstOrDefault(candidate => candidate.HasDecimal).Elevation;
        // When no candidate has a decimal point, the default from FirstOrDefault is replaced by
        // the first candidate; a decimal candidate of 0.0 is kept as is.
        if (Math.Abs(elevation) <= 0 && !candidates.Any(candidate => candidate.HasDecimal))
        {
            elevation = candidates[0].Elevation;
        }
        return true;
    }

    /// <summary>
    /// A blank expected value never matches, so nothing is skipped when the point number is
    /// unknown.
    /// </summary>
    private static bool TextMatches(string value, string? expectedValue) =>
        !string.IsNullOrWhiteSpace(expectedValue)
        && value.Trim().Equals(expectedValue.Trim(), StringComparison.OrdinalIgnoreCase);

    private static bool LooksLikeElevation(string value, out double elevation)
    {
        elevation = 0;
        var trimmed = value.Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }

        // A bare number is accepted first; failing that, the text is read as a key and value split
        // at the first ':' or '='.
        if (TryParseNumber(trimmed, out elevation))
        {
            return true;
        }

        var separatorIndex = trimmed.IndexOfAny([':', '=']);
        // A separator in the last position leaves no value text, so the text is rejected.
        if (separatorIndex >= 0 && separatorIndex < trimmed.Length - 1)
        {
            var key = trimmed[..separatorIndex].Trim();
            var valueText = trimmed[(separatorIndex + 1)..].Trim();
            // Only the listed elevation keys are accepted before the separator; any other labelled
            // number is rejected.
            if (key.Equals(SurveyPointExportService.ElevationAttributeTag, StringComparison.OrdinalIgnoreCase)
                || key.Equals(SurveyPointExportService.ProcAttributeTag, StringComparison.OrdinalIgnoreCase)
                || key.Equals(SurveyPointExportService.LegacyElevationAttributeTag, StringComparison.OrdinalIgnoreCase)
                || key.Equals(SurveyXDataService.Elevation, StringComparison.OrdinalIgnoreCase))
            {
                if (TryParseNumber(valueText, out elevation))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool TryParseNumber(string? value, out double number)
    {
        // Invariant culture with AllowThousands reads a comma as a group separator, so "1,234.5"
        // gives 1234.5. Float also allows a sign, an exponent and surrounding spaces.
        return double.TryParse(
            value,
            System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,
            System.Globalization.CultureInfo.InvariantCulture,
            out number);
    }

    /// <summary>
    /// One cached pick: the 3D point that becomes a vertex, a display label for its source, and the
    /// point number and description, which are empty for plain CAD points.
    /// </summary>
    private readonly record struct BreaklinePick(
        ScPoint Point,
        string Source,
        string PointNumber,
        string Description);
}
