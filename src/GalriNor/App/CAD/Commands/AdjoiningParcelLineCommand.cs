/*
 * Picks a line or polyline, then a second point, and adds one offset line between them. The first
 * click keeps the picked entity's vertex nearest the click in _reference, which also drives pick
 * mode and the snap reference. The second click makes sure the converter's layers exist, sizes a
 * value from the selection bounds, adds the line with undo and completes the command.
 */
using CadImport;
using Collections;
using Localization;
using ParcelImport;
using SkiaSharp;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Command that creates an adjoining-parcel offset line from the nearest vertex of a selected line or polyline.
/// </summary>
public sealed class AdjoiningParcelLineCommand(CadDrawing state,
                                               CommandHistory commandHost) : ICadCommand, IObjectPickCommand, IUsesPointInputSnapCommand
{
    private readonly ParcelEntityConverter _converter = new();
    private readonly AnnotationFactory _creator = new();

    /// <summary>
    /// Null until a usable vertex is found and never cleared afterwards, so every later click
    /// creates the line.
    /// </summary>
    private ScPoint? _reference;

    public string Name => StringTable.CMD_ADJOINING_PARCEL_LINE();
    public CadToolKind Tool => CadToolKind.Text;
    public bool IsComplete { get; private set; }
    public bool IsPickingObject => _reference is null;
    public ScPoint? SnapReferencePoint => _reference;

    public void Start()
    {
        commandHost.Record(StringTable.CommandPromptSelectBoundaryForAdjoiningLine());
        commandHost.Record(StringTable.CommandTipSelectBoundary());
    }

    public bool HandleTextInput(string normalized) => false;

    public void HandlePointInput(ScPoint point)
    {
        if (_reference is null)
        {
            var sourceEntity = state.HitTestEntity(point);
            // A miss or any entity other than a line or polyline yields null here, which keeps the
            // command in pick mode for another try.
            _reference = GetNearestReferencePoint(sourceEntity, point);
            if (_reference is null)
            {
                commandHost.Record(StringTable.StatusSelectOffsetReferenceLineOrPolyline());
                return;
            }

            commandHost.Record(StringTable.CommandPromptSnapOrEnterDistanceForAdjoiningLine());
            return;
        }

        _converter.CreateLayers(state);
        var extents = state.GetSelectionBounds();
        // The larger selection side divided by 20, with a floor of 10, or 40 with no selection: a
        // 300 by 120 box gives 15, and a 100 by 50 box gives 10.
        var epsilon = extents.HasValue ? MathF.Max(MathF.Max(extents.Value.Width, extents.Value.Height) / 20f, 10f) : 40f;
        state.AddEntityWithUndo(_creator.CreateOffsetLine(_reference.Value, point, epsilon));
        commandHost.Record(StringTable.StatusAdjoiningParcelLineCreated());
        IsComplete = true;
    }

    public void HandlePointMove(ScPoint world) { }
    public void Draw(SKCanvas canvas, ViewTransform mapper, bool dark) { }
    /// <summary>Marks the command as complete.</summary>
    public void Cancel() => IsComplete = true;

    private static ScPoint? GetNearestReferencePoint(ScEntity? entity, ScPoint point)
    {
        IReadOnlyList<ScPoint> candidates = entity switch
        {
            ScLine line => new[] { line.Start, line.End },
            ScPolyline polyline => polyline.Vertices,
            _ => Array.Empty<ScPoint>()
        };

        var points = candidates.ToArray();
        if (points.Length == 0)
        {
            return null;
        }

        // OrderBy is stable, so on equal distances the earlier vertex wins, such as a line's start
        // over its end; First cannot throw because the array is non-empty.
        return points
            .OrderBy(item => Distance(item, point))
            .First();
    }

    /// <summary>
    /// Euclidean distance: (0,0) to (3,4) gives 5.
    /// </summary>
    private static double Distance(ScPoint a, ScPoint b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }
}
