/*
 * Implements three drawing commands that work against a TIN surface chosen through the base class
 * or by name. RaindropCommand traces a downhill path from one picked point through
 * TerrainAnalysisService and adds it as a polyline whose XData records the trace.
 * PasteSurfaceCommand collects two picks and then only checks that a surface exists before
 * reporting. Create3DPointGridCommand validates its dialog options in Start, previews a rectangle
 * between the first corner and the cursor, then samples the surface at a fixed spacing to add
 * point entities and optional labels. It reports its outcome exactly once through a task and an
 * event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CadImport;
using Collections;
using Geometry;
using Localization;
using Platform;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.CAD.Commands;

public sealed class RaindropCommand : TinCommandBase, IUsesPointInputSnapCommand {

private const String RouteLayerName = "GM_Raindrop";
private const Int32 RouteColorIndex = 151;
/// <summary>
/// Cached from Start so later point picks reuse the same surface instead of resolving it on every
/// click.
/// </summary>
private ScTinSurface surface;
private readonly TerrainAnalysisService terrainAnalysis = new TerrainAnalysisService();

public RaindropCommand(CadDrawing engine, CommandHistory commandLine) : base(engine, commandLine, StringTable.Text5017(), CadToolKind.RaindropTrace) {}
public override CadToolMode InputMode { get { return CadToolMode.Point2; } }
public Boolean UsesPointInputSnap { get { return true; } }
public Boolean AllowObjectSnap { get { return true; } }

public override void Start() {
CommandLine.Record(StringTable.Text29091());
surface = CreateSurface();
if (surface == null) {
CommandLine.Record(StringTable.Text23541());
IsComplete = true;
return;
}
// A surface with no triangles cannot be traced, so the command ends here instead of waiting for a
// pick.
if (surface.Surface.Triangles.Count == 0) {
CommandLine.Record(StringTable.Text29092());
IsComplete = true;
return;
}
CommandLine.Record(StringTable.Text29093() + surface.Surface.Name + StringTable.Text9158() + surface.Surface.Triangles.Count + StringTable.Text29094());
CommandLine.Record(StringTable.Text29095());
}

public override void HandlePointInput(ScPoint point) {
// The surface is created again here in case Start did not run or found none, so point input never
// traces against null.
if (surface == null) surface = CreateSurface();
if (surface == null) {
CommandLine.Record(StringTable.Text23541());
IsComplete = true;
return;
}
// Large surfaces only produce a notice here; the trace still runs on every surface.
if (surface.Surface.Triangles.Count > 10000)
CommandLine.Record(StringTable.Text29096() + surface.Surface.Name + StringTable.Text29097() + surface.Surface.Triangles.Count + StringTable.Text29098());
RaindropTraceResult trace = terrainAnalysis.TraceRaindrop(surface, point, null, null, GetPickTolerance());
// With no downhill path nothing is drawn. The stop reason is compared case-insensitively with one
// string-table entry to choose between two messages, and the raw reason is then echoed.
if (!trace.HasDownhillPath) {
CommandLine.Record(trace.StopReason.Equals(StringTable.Text9297(), StringComparison.OrdinalIgnoreCase) ? StringTable.Text29090()
                                                                                                     : StringTable.Text29099());
CommandLine.Record(StringTable.Text29100() + trace.StopReason + StringTable.Text4486());
IsComplete = true;
return;
}
// The layer is registered before the polyline that references it is added.
Engine.Layers.Add(new CadLayer(StringTable.LoadString18536(), LayerStandards.ColorAciToName(RouteColorIndex), StringTable.Text8883(), -1f));
ScPolyline route = new ScPolyline(trace.Path.Select(pathPoint => pathPoint.ToScPoint()), StringTable.LoadString18536(), StringTable.Text8887(), StringTable.Text8883(), -1f, false, 0f, null, null);
route.SetXData(BuildRouteXData(surface, trace));
// The route is added as a single undoable action.
Engine.AddEntitiesWithUndo(new SingleItemList<ScEntity>(route), StringTable.Text29101());
CommandLine.Record(StringTable.Text29102() + StringTable.LoadString18536() + StringTable.Text9158() + trace.Path.Count + StringTable.Text29103());
CommandLine.Record(StringTable.Text29100() + trace.StopReason + StringTable.Text4486());
IsComplete = true;
}

public override Boolean HandleTextInput(String text) {
if (String.IsNullOrWhiteSpace(text)) {
CommandLine.Record(StringTable.Text29104());
IsComplete = true;
return true;
}

    return false;
}

public override void Cancel() {
CommandLine.Record(StringTable.Text29104());
base.Cancel();
}

/// <summary>
/// Start and end come from the first and last path points, so this relies on a non-empty path,
/// which the HasDownhillPath check precedes. Numeric values are written with the invariant culture,
/// so the stored text does not depend on the user's locale.
/// </summary>
private CadXData BuildRouteXData(ScTinSurface tinSurface, RaindropTraceResult trace) {
TinPoint start = trace.Path[0];
TinPoint end = trace.Path[trace.Path.Count - 1];
return new CadXData {
ApplicationName = StringTable.Text9258(),
Items = new List<CadXDataItem>(16) {
CadXDataItem.FromString(StringTable.Text29105()),
CadXDataItem.FromString(StringTable.Text29106()),
CadXDataItem.FromString(StringTable.Text9191() + tinSurface.Surface.Name),
CadXDataItem.FromString(StringTable.Text29107() + tinSurface.Id.ToString()),
CadXDataItem.FromString(StringTable.Text29108() + start.X.ToString(CultureInfo.InvariantCulture)),
CadXDataItem.FromString(StringTable.Text29109() + start.Y.ToString(CultureInfo.InvariantCulture)),
CadXDataItem.FromString(StringTable.Text29110() + start.Z.ToString(CultureInfo.InvariantCulture)),
CadXDataItem.FromString(StringTable.Text29111() + end.X.ToString(CultureInfo.InvariantCulture)),
CadXDataItem.FromString(StringTable.Text29112() + end.Y.ToString(CultureInfo.InvariantCulture)),
CadXDataItem.FromString(StringTable.Text29113() + end.Z.ToString(CultureInfo.InvariantCulture)),
CadXDataItem.FromString(StringTable.Text9199() + trace.Path.Count.ToString(CultureInfo.InvariantCulture)),
CadXDataItem.FromString(StringTable.Text29114() + trace.StepLength.ToString(CultureInfo.InvariantCulture)),
CadXDataItem.FromString(StringTable.Text29115() + trace.MaxSteps.ToString(CultureInfo.InvariantCulture)),
CadXDataItem.FromString(StringTable.Text29116() + trace.StopReason),
CadXDataItem.FromString(StringTable.Text29117() + trace.StartPointAdjusted.ToString(CultureInfo.InvariantCulture)),
CadXDataItem.FromString(StringTable.Text29118() + DateTimeOffset.UtcNow.ToString())
}
};
}

/// <summary>
/// Converts the screen pick tolerance to world units. For example, 5 pixels at zoom scale 2 gives
/// 2.5 units. The zoom scale is floored at 1e-7 to avoid dividing by zero, and the result is
/// floored at 1e-6 so it is never zero.
/// </summary>
private Double GetPickTolerance() {
Double zoomScale = Math.Max(Engine.Viewport.ZoomScale, 0.0000001f);
return Math.Max(Engine.PickToleranceScreenPixels / zoomScale, 0.000001d);
}
}

public sealed class PasteSurfaceCommand : TinCommandBase {

private ScPoint? firstPoint;

public PasteSurfaceCommand(CadDrawing engine, CommandHistory commandLine) : base(engine, commandLine, StringTable.Text5011(), CadToolKind.PasteSurface) {}

public override void Start() {
CommandLine.Record(StringTable.Text28034());
CommandLine.Record(StringTable.Text25270());
}

public override void HandlePointInput(ScPoint point) {
// The first pick is only stored; the second pick completes the command whether or not a surface is
// found.
if (!firstPoint.HasValue) {
firstPoint = point;
CommandLine.Record(StringTable.Text29119());
return;
}

if (CreateSurface() == null) {
CommandLine.Record(StringTable.Text29027());
IsComplete = true;
return;
}

CommandLine.Record(StringTable.Text29120());
IsComplete = true;
}
}

public sealed class Create3DPointGridCommand : TinCommandBase, IUsesPointInputSnapCommand, IAsyncCompletingCadCommand {

private const String PointLayerName = "Points_Grid";
private const String LabelLayerName = "Point_Grid_Label";
private const String PointColorName = "2 Yellow";
private const String LabelColorName = "7 White";
/// <summary>
/// Upper bound on columns times rows. A 501 by 501 request, 251001 points, is refused before any
/// entity is built.
/// </summary>
private const Int32 MaxGridPoints = 250000;
private readonly Create3DPointGridDialogResult options;
/// <summary>
/// RunContinuationsAsynchronously keeps code awaiting Completion from running inline inside
/// TrySetResult, so Complete can raise Completed first.
/// </summary>
private readonly TaskCompletionSource<Create3DPointGridExecutionResult> completionSource = new TaskCompletionSource<Create3DPointGridExecutionResult>(TaskCreationOptions.RunContinuationsAsynchronously);
private ScPoint? firstCorner;
private ScPoint? cursorPoint;

/// <summary>
/// Runs the command with a fixed default option set and an empty surface name, so ResolveSurface
/// falls back to the base class choice.
/// </summary>
public Create3DPointGridCommand(CadDrawing engine, CommandHistory commandLine) : this(engine, commandLine, new Create3DPointGridDialogResult(Create3DPointGridDialogAction.Create, String.Empty, 10d, 10d, false, StringTable.Text2324(), 2d, 2, 0d, 0d, 0d)) {}
public Create3DPointGridCommand(CadDrawing engine, CommandHistory commandLine, Create3DPointGridDialogResult dialogResult) : base(engine, commandLine, StringTable.Text5030(), CadToolKind.Create3DPointGrid) => options = dialogResult;

public event EventHandler Completed;
public override CadToolMode InputMode { get { return CadToolMode.Point2; } }
public Boolean UsesPointInputSnap { get { return true; } }
public Boolean AllowObjectSnap { get { return true; } }
public Task<Create3DPointGridExecutionResult> Completion { get { return completionSource.Task; } }

/// <summary>
/// Every failed check calls Complete with a failure, which marks the command complete before any
/// corner can be picked.
/// </summary>
public override void Start() {
ScTinSurface tinSurface = ResolveSurface();
if (tinSurface == null) {
CommandLine.Record(StringTable.Text29027());
Complete(Create3DPointGridExecutionResult.CreateFailure(StringTable.Text29027()));
return;
}
if (tinSurface.Surface.Triangles.Count == 0) {
CommandLine.Record(StringTable.Text29121());
Complete(Create3DPointGridExecutionResult.CreateFailure(StringTable.Text29122()));
return;
}
if (!IsPositiveFinite(options.SpacingX) || !IsPositiveFinite(options.SpacingY)) {
CommandLine.Record(StringTable.Text29123());
Complete(Create3DPointGridExecutionResult.CreateFailure(StringTable.Text29124()));
return;
}
// Label settings are checked only when labels are requested; otherwise a zero text height or
// negative precision is accepted.
if (options.AddElevationLabel && (!IsPositiveFinite(options.TextHeight) || options.LabelPrecision < 0)) {
CommandLine.Record(StringTable.Text29125());
Complete(Create3DPointGridExecutionResult.CreateFailure(StringTable.Text29126()));
return;
}
CommandLine.Record(StringTable.Text29127());
}

public override Boolean HandleTextInput(String text) {
// Non-empty text is left unhandled by returning false. Empty input cancels the command.
if (!String.IsNullOrWhiteSpace(text)) return false;
Cancel();
return true;
}

public override void HandlePointInput(ScPoint point) {
if (!firstCorner.HasValue) {
firstCorner = point;
CommandLine.Record(StringTable.Text29128());
return;
}
CreateGrid(firstCorner.Value, point);
}

/// <summary>
/// Only the last cursor position is kept; Draw reads it to show the preview.
/// </summary>
public override void HandlePointMove(ScPoint point) => cursorPoint = point;
/// <summary>
/// Draws nothing until both the first corner and a cursor position exist. The rectangle is
/// axis-aligned in world space: the two other corners mix X and Y from the first corner and the
/// cursor, and each corner is then projected to the screen.
/// </summary>
public override void Draw(SKCanvas canvas, ViewTransform view, Boolean darkBackground) {
ScPoint? firstValue = firstCorner;
if (!firstValue.HasValue) return;
ScPoint? cursorValue = cursorPoint;
if (!cursorValue.HasValue) return;
ScPoint first = firstValue.GetValueOrDefault();
ScPoint cursor = cursorValue.GetValueOrDefault();
SKPoint corner1 = view.WorldToScreen(first);
SKPoint corner2 = view.WorldToScreen(new ScPoint(cursor.PreciseX, first.PreciseY, 0d));
SKPoint corner3 = view.WorldToScreen(cursor);
SKPoint corner4 = view.WorldToScreen(new ScPoint(first.PreciseX, cursor.PreciseY, 0d));
using var paint = new SKPaint {
Color = darkBackground ? new SKColor(132, 220, 202, 210) : new SKColor(0, 120, 112, 210),
Style = SKPaintStyle.Stroke,
StrokeWidth = 1.5f,
IsAntialias = true,
PathEffect = SKPathEffect.CreateDash(new[] { 6f, 4f }, 0f)
};
using var path = new SKPath();
path.MoveTo(corner1);
path.LineTo(corner2);
path.LineTo(corner3);
path.LineTo(corner4);
path.Close();
canvas.DrawPath(path, paint);
}

/// <summary>
/// Records the cancel message every time, but Complete ignores the cancelled result if a success or
/// failure was already reported.
/// </summary>
public override void Cancel() {
CommandLine.Record(StringTable.Text19552());
Complete(Create3DPointGridExecutionResult.CreateCancelled());
}

private void CreateGrid(ScPoint cornerA, ScPoint cornerB) {
ScTinSurface tinSurface = ResolveSurface();
if (tinSurface == null) {
CommandLine.Record(StringTable.Text29027());
Complete(Create3DPointGridExecutionResult.CreateFailure(StringTable.Text29027()));
return;
}
// Corners may be picked in any order; min and max normalise them into a rectangle.
Double minX = Math.Min(cornerA.PreciseX, cornerB.PreciseX), maxX = Math.Max(cornerA.PreciseX, cornerB.PreciseX);
Double minY = Math.Min(cornerA.PreciseY, cornerB.PreciseY), maxY = Math.Max(cornerA.PreciseY, cornerB.PreciseY);
// A rectangle thinner than 1e-9 in either direction is rejected as degenerate.
if (maxX - minX <= 0.000000001d || maxY - minY <= 0.000000001d) {
CommandLine.Record(StringTable.Text29129());
Complete(Create3DPointGridExecutionResult.CreateFailure(StringTable.Text29130()));
return;
}
// CountSteps counts the grid lines on each axis. For example, X from 0 to 25 at spacing 10 gives
// floor(2.5)+1 = 3 (0, 10, 20), and with the same on Y the request is 9 points. The product is
// Int64 so the size check cannot overflow Int32.
Int64 requestedCount = CountSteps(minX, maxX, options.SpacingX) * CountSteps(minY, maxY, options.SpacingY);
if (requestedCount <= 0L) {
CommandLine.Record(StringTable.Text29129());
Complete(Create3DPointGridExecutionResult.CreateFailure(StringTable.Text29130()));
return;
}
if (requestedCount > MaxGridPoints) {
String message = StringTable.Text29131() + requestedCount.ToString(CultureInfo.InvariantCulture) + StringTable.Text29132();
CommandLine.Record(message);
Complete(Create3DPointGridExecutionResult.CreateFailure(message));
return;
}
CommandLine.Record(StringTable.Text29133() + requestedCount.ToString(CultureInfo.InvariantCulture) + StringTable.Text29134());
// The spatial index comes from a cache keyed by surface, so repeated grids on the same surface
// avoid rebuilding it.
TinSurfaceSpatialIndex spatialIndex = TinSurfaceSpatialIndexCache.GetSpatialIndex(tinSurface);
// Falls back from the style named in the options, then to a fixed named style, then to the
// drawing's current style.
CadTextStyle textStyle = Engine.TextStyles.Find(options.TextStyle) ?? Engine.TextStyles.Find(StringTable.Text2324()) ?? Engine.TextStyles.CurrentStyle;
var entities = new List<ScEntity>();
Int32 pointCount = 0, labelCount = 0, skippedCount = 0;
// The 1e-9 allowance keeps the last row or column at maxX or maxY when accumulated floating-point
// steps land a hair past it.
for (Double x = minX; x <= maxX + 0.000000001d; x += options.SpacingX) for (Double y = minY; y <= maxY + 0.000000001d; y += options.SpacingY) {
ScPoint location = new ScPoint(x, y, 0d);
// Grid nodes outside the triangulation, or where interpolation fails, are counted as skipped and
// get neither a point nor a label.
if (!spatialIndex.TryFindTriangle(location, out _, out TinTriangle triangle) || !triangle.InterpolateZ(x, y, out Double elevation)) {
skippedCount++;
continue;
}
// Point numbers run 1, 2, 3 in the order of the nodes created in this run, so skipped nodes leave
// no gaps.
SurveyPoint surveyPoint = new SurveyPoint {
PointNumber = (pointCount + 1).ToString(CultureInfo.InvariantCulture),
Easting = x,
Northing = y,
Elevation = elevation,
Description = StringTable.Text4504(),
PointGroup = StringTable.Text604(),
LayerName = StringTable.Text27727(),
ColorName = StringTable.Text8902(),
Tinable = true
};
ScPointEntity pointEntity = new ScPointEntity(new ScPoint(x, y, elevation), StringTable.Text27727(), StringTable.Text8902(), StringTable.Text8883(), -1f, new CadPointDisplaySettings { StyleName = StringTable.Text9383(), Size = 2f, IsScreenRelative = false }, elevation);
pointEntity.SetXData(CreatePointsService.BuildXData(surveyPoint, StringTable.Text5030()));
entities.Add(pointEntity);
pointCount++;
if (options.AddElevationLabel) {
// The label sits at the node offset by OffsetX and OffsetY, and at Z = 0 rather than at the
// elevation.
ScPoint labelPoint = new ScPoint(x + options.OffsetX, y + options.OffsetY, 0d);
// The format string is built from LabelPrecision; Start rejects a negative precision when labels
// are on. Text height is clamped to at least 0.001.
ScDText label = new ScDText(labelPoint, elevation.ToString(CultureInfo.InvariantCulture), (Single)Math.Max(options.TextHeight, 0.001d), StringTable.Text27728(), StringTable.Text8882(), StringTable.Text8883(), -1f, textStyle);
label.SetRotationDegrees((Single)options.RotationDegrees);
entities.Add(label);
labelCount++;
}
}
// Layers are added and the undo step recorded only when something was created. A grid entirely off
// the surface still completes as a success with zero points.
if (entities.Count > 0) {
Engine.Layers.Add(new CadLayer(StringTable.Text27727(), StringTable.Text8902(), StringTable.Text8883(), -1f));
if (options.AddElevationLabel) Engine.Layers.Add(new CadLayer(StringTable.Text27728(), StringTable.Text8882(), StringTable.Text8883(), -1f));
Engine.AddEntitiesWithUndo(entities, StringTable.Text29135());
}
CommandLine.Record(StringTable.Text29136());
CommandLine.Record(StringTable.Text29137() + pointCount.ToString(CultureInfo.InvariantCulture));
if (options.AddElevationLabel) CommandLine.Record(StringTable.Text25743() + labelCount.ToString(CultureInfo.InvariantCulture));
if (skippedCount > 0) CommandLine.Record(StringTable.Text29138() + skippedCount.ToString(CultureInfo.InvariantCulture));
// The result carries the requested count, the created and skipped counts, and the normalised
// rectangle corners at Z = 0.
Complete(new Create3DPointGridExecutionResult(true, false, StringTable.Text29136(), tinSurface.Surface.Name, requestedCount, pointCount, labelCount, skippedCount, new ScPoint(minX, minY, 0d), new ScPoint(maxX, maxY, 0d)));
}

/// <summary>
/// A surface named in the options takes precedence; otherwise the base class choice is used. It is
/// resolved again in CreateGrid, so a surface change between Start and the second pick is
/// honoured.
/// </summary>
private ScTinSurface ResolveSurface() => new TinSurfaceService().FindTinSurface(Engine, options.TinName) ?? base.CreateSurface();
/// <summary>
/// Guarded by IsComplete so the task result is set and Completed is raised at most once, even if
/// Cancel follows a failure or a finished grid. The result is set before the event fires, so
/// handlers already see a completed Completion task.
/// </summary>
private void Complete(Create3DPointGridExecutionResult result) {
if (IsComplete) return;
IsComplete = true;
completionSource.TrySetResult(result);
Completed?.Invoke(this, EventArgs.Empty);
}
private static Boolean IsPositiveFinite(Double value) => Double.IsFinite(value) && value > 0d;
/// <summary>
/// Returns 0 for a spacing that is not positive and finite, or for a reversed range. Otherwise it
/// returns the whole spacings that fit plus one for the start line; for example, 0 to 20 at spacing
/// 10 gives 3.
/// </summary>
private static Int64 CountSteps(Double start, Double end, Double spacing) => !IsPositiveFinite(spacing) || end < start ? 0L : (Int64)Math.Floor((end - start) / spacing) + 1L;
}
